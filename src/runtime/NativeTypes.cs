/*
 * Declares field-less structs for native types; those with a StructLayout Size get that byte
 * length, like the 8-byte ClientHeader that InternalCall lays over a message's first bytes.
 */
using System.Runtime.InteropServices;

// The native types of the mixed build that Module's imports and helpers name.
internal struct HWND__ {
}

internal struct WSAData {
}

internal struct _WSANETWORKEVENTS {
}

internal struct sockaddr {
}

internal struct hostent {
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct in_addr {
}

internal struct servent {
}

internal struct HINSTANCE__ {
}

internal struct _SecHandle {
}

internal struct _SecBufferDesc {
}

internal struct _LARGE_INTEGER {
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct ClientHeader {
}

[StructLayout(LayoutKind.Sequential, Size = 32)]
internal struct addrinfo {
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct sockaddr_in {
}
