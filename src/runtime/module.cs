/*
 * Declares native entry points into Winsock, the C runtime, kernel32, user32 and secur32, plus
 * helpers that check dotted IPv4 strings, build and free single-address addrinfo nodes, and copy C
 * strings with calloc. ArchiveX is a growable byte buffer with an 8-byte header area ahead of its
 * payload. IntList and IntArrayList write themselves into it as a count followed by that many
 * 32-bit integers, and read back the same layout. CSingleTimer runs one background thread that
 * waits until the earliest scheduled entry is due and then calls its callback. CSockPool keeps
 * idle sockets grouped by connection string and schedules each released socket on one shared
 * CSingleTimer, so that a socket nobody takes back within its pool time is closed.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;

internal partial class Module {
	[DllImport("kernel32.dll"), SuppressUnmanagedCodeSecurity]
	public unsafe static extern uint FormatMessageW(uint dwFlags, void* lpSource, uint dwMessageId, uint dwLanguageId, ushort* ptr, uint nSize, sbyte** Arguments);

	[DllImport("user32.dll"), SuppressUnmanagedCodeSecurity]
	public unsafe static extern int MessageBoxW(HWND__* hWnd, ushort* lpText, ushort* lpCaption, uint uType);

	[DllImport("msvcrt.dll"), SuppressUnmanagedCodeSecurity]
	public unsafe static extern int memcmp(void* buf1, void* buf2, uint count);

	[DllImport("ws2_32.dll"), SuppressUnmanagedCodeSecurity]
	public unsafe static extern int WSAStartup(ushort wVersionRequested, WSAData* lpWSAData);

	[DllImport("ws2_32.dll"), SuppressUnmanagedCodeSecurity]
	public unsafe static extern int WSACloseEvent(void* hEvent);

	[DllImport("ws2_32.dll"), SuppressUnmanagedCodeSecurity]
	public unsafe static extern int ioctlsocket(uint s, int cmd, uint* argp);

	[DllImport("ws2_32.dll"), SuppressUnmanagedCodeSecurity]
	public unsafe static extern int WSAEnumNetworkEvents(uint s, void* hEventObject, _WSANETWORKEVENTS* lpNetworkEvents);

	[DllImport("ws2_32.dll"), SuppressUnmanagedCodeSecurity]
	public unsafe static extern uint WSAWaitForMultipleEvents(uint cEvents, void** lphEvents, int fWaitAll, uint dwTimeout, int fAlertable);

	[DllImport("ws2_32.dll"), SuppressUnmanagedCodeSecurity]
	public static extern int WSAGetLastError();

	[DllImport("ws2_32.dll"), SuppressUnmanagedCodeSecurity]
	public unsafe static extern int connect(uint s, sockaddr* name, int namelen);

	[DllImport("ws2_32.dll"), SuppressUnmanagedCodeSecurity]
	public unsafe static extern int WSAEventSelect(uint s, void* hEventObject, int lNetworkEvents);

	[DllImport("ws2_32.dll"), SuppressUnmanagedCodeSecurity]
	public unsafe static extern void* WSACreateEvent();

	[DllImport("ws2_32.dll"), SuppressUnmanagedCodeSecurity]
	public unsafe static extern int recv(uint s, sbyte* buf, int len, int flags);

	[DllImport("msvcrt.dll"), SuppressUnmanagedCodeSecurity]
	public unsafe static extern void* calloc(uint num, uint size);

	[DllImport("msvcrt.dll"), SuppressUnmanagedCodeSecurity]
	public unsafe static extern uint strlen(sbyte* str);

	[DllImport("ws2_32.dll"), SuppressUnmanagedCodeSecurity]
	public unsafe static extern uint inet_addr(sbyte* cp);

	[DllImport("msvcrt.dll"), SuppressUnmanagedCodeSecurity]
	public unsafe static extern void free(void* memblock);

	[DllImport("msvcrt.dll"), SuppressUnmanagedCodeSecurity]
	public unsafe static extern sbyte* strncpy(sbyte* dest, sbyte* source, uint count);

	[DllImport("ws2_32.dll"), SuppressUnmanagedCodeSecurity]
	public unsafe static extern hostent* gethostbyname(sbyte* name);

	[DllImport("msvcrt.dll"), SuppressUnmanagedCodeSecurity]
	public unsafe static extern int strcmp(sbyte* __haddr0, sbyte* __haddr1);

	[DllImport("ws2_32.dll"), SuppressUnmanagedCodeSecurity]
	public unsafe static extern sbyte* inet_ntoa(in_addr __haddr0);

	[DllImport("ws2_32.dll"), SuppressUnmanagedCodeSecurity]
	public static extern uint htonl(uint hostlong);

	[DllImport("ws2_32.dll"), SuppressUnmanagedCodeSecurity]
	public unsafe static extern servent* getservbyname(sbyte* name, sbyte* proto);

	[DllImport("ws2_32.dll"), SuppressUnmanagedCodeSecurity]
	public static extern ushort htons(ushort hostshort);

	[DllImport("msvcrt.dll"), SuppressUnmanagedCodeSecurity]
	public unsafe static extern uint strtoul(sbyte* str, sbyte** endptr, int @base);

	[DllImport("msvcrt.dll"), SuppressUnmanagedCodeSecurity]
	public unsafe static extern sbyte* strchr(sbyte* str, int ch);

	[DllImport("ws2_32.dll"), SuppressUnmanagedCodeSecurity]
	public unsafe static extern hostent* gethostbyaddr(sbyte* addr, int len, int type);

	[DllImport("ws2_32.dll"), SuppressUnmanagedCodeSecurity]
	public unsafe static extern servent* getservbyport(int port, sbyte* proto);

	[DllImport("ws2_32.dll"), SuppressUnmanagedCodeSecurity]
	public static extern ushort ntohs(ushort netshort);

	[DllImport("kernel32.dll"), SuppressUnmanagedCodeSecurity]
	public unsafe static extern int GetComputerNameW(ushort* lpBuffer, uint* nSize);

	[DllImport("kernel32.dll"), SuppressUnmanagedCodeSecurity]
	public unsafe static extern int FreeLibrary(HINSTANCE__* hLibModule);

	[DllImport("kernel32.dll"), SuppressUnmanagedCodeSecurity]
	public unsafe static extern HINSTANCE__* LoadLibraryA(sbyte* lpLibFileName);

	[DllImport("msvcrt.dll"), SuppressUnmanagedCodeSecurity]
	public unsafe static extern sbyte* strcat(sbyte* strDestination, sbyte* strSource);

	[DllImport("kernel32.dll"), SuppressUnmanagedCodeSecurity]
	public unsafe static extern uint GetSystemDirectoryA(sbyte* lpBuffer, uint uSize);

	[DllImport("ws2_32.dll"), SuppressUnmanagedCodeSecurity]
	public unsafe static extern int setsockopt(uint s, int level, int optname, sbyte* optval, int optlen);

	[DllImport("ws2_32.dll"), SuppressUnmanagedCodeSecurity]
	public static extern uint socket(int af, int type, int protocol);

	[DllImport("kernel32.dll"), SuppressUnmanagedCodeSecurity]
	public static extern uint GetLastError();

	[DllImport("secur32.dll"), SuppressUnmanagedCodeSecurity]
	public unsafe static extern int FreeContextBuffer(void* pvContextBuffer);

	[DllImport("secur32.dll"), SuppressUnmanagedCodeSecurity]
	public unsafe static extern int InitializeSecurityContextW(_SecHandle* phCredential, _SecHandle* phContext, ushort* pszTargetName, uint fContextReq, uint Reserved1, uint TargetDataRep, _SecBufferDesc* pInput, uint Reserved2, _SecHandle* phNewContext, _SecBufferDesc* pOutput, uint* pfContextAttr, _LARGE_INTEGER* ptsExpiry);

	[DllImport("msvcrt.dll"), SuppressUnmanagedCodeSecurity]
	public unsafe static extern void __CxxUnregisterExceptionObject(void* pExcept, int frameInfo);

	[DllImport("msvcrt.dll"), SuppressUnmanagedCodeSecurity]
	public unsafe static extern int __CxxRegisterExceptionObject(void* pExcept, void* pRN);

	[DllImport("msvcrt.dll"), SuppressUnmanagedCodeSecurity]
	public static extern int __CxxQueryExceptionSize();

	[DllImport("msvcrt.dll"), SuppressUnmanagedCodeSecurity]
	public unsafe static extern int __CxxDetectRethrow(void* pExcept);

	[DllImport("msvcrt.dll"), SuppressUnmanagedCodeSecurity]
	public unsafe static extern int __CxxExceptionFilter(void* pExPtrs, void* pExcept, int recursive, void* pRN);

	[DllImport("msvcrt.dll"), SuppressUnmanagedCodeSecurity]
	public unsafe static extern int ProcessCxxException(void* pExcept, uint type, void* pRN);

	/// <summary>
	/// Compares the innermost exception's Source with this assembly's name, ignoring case. If they
	/// match, it rethrows e itself, not the inner exception. Otherwise it throws a new Exception
	/// carrying only the message s, and e is not attached.
	/// </summary>
	public static void ThrowWrapped(string s, Exception e) {
		Exception exception = e.GetBaseException() ?? e;
		if (String.Compare(exception.Source, Assembly.GetExecutingAssembly().GetName().Name, true) == 0) {
			throw e;
		}
		throw new Exception(s);
	}

	/// <summary>
	/// Returns the pointer unchanged and writes nothing to the header.
	/// </summary>
	public unsafe static ClientHeader* InitClientHeader(ClientHeader* e) {
		return e;
	}

	/// <summary>
	/// Stores the type in byte 0 and the size as a 32-bit value at byte offset 4, and leaves bytes
	/// 1 to 3 untouched.
	/// </summary>
	public unsafe static ClientHeader* InitClientHeader(ClientHeader* e, sbyte type, uint size) {
		*(sbyte*)e = type;
		*(int*)((byte*)e + 4) = (int)size;
		return e;
	}

	public unsafe static int WspiapiParseV4Address(sbyte* pszAddress, uint* pdwAddress) {
		sbyte ch;
		sbyte* ptr = pszAddress;
		int dotCount = 0;
		sbyte first = *pszAddress;
		if (first == 0) {
			return 0;
		}
		ch = first;
		do {
			// 46 is the ASCII code for '.'.
			if (ch == 46) {
				dotCount++;
			}
			ch = *++ptr;
		}
		while (ch != 0);
		if (dotCount != 3) {
			return 0;
		}
		uint address = inet_addr(pszAddress);
		if (address == uint.MaxValue) {
			return 0;
		}
		*pdwAddress = address;
		return 1;
	}

	/// <summary>
	/// Builds a one-node addrinfo list owning its own sockaddr_in, to be released with
	/// WspiapiLegacyFreeAddrInfo. If the second allocation fails, the first is freed, so a null
	/// return leaks nothing.
	/// </summary>
	public unsafe static addrinfo* WspiapiNewAddrInfo(int iSocketType, int iProtocol, ushort wPort, uint dwAddress) {
		addrinfo* ptr;

		// calloc zeroes the node, so ai_flags, ai_canonname (offset 20) and ai_next (offset 28)
		// stay null. The other fields are written at the offsets of the 32-bit addrinfo layout:
		// family AF_INET (2) at 4, socket type at 8, protocol at 12, address length 16 at 16, and
		// the address pointer at 24.
		ptr = (addrinfo*)calloc(1u, 32u);
		if (ptr == null) {
			return null;
		}
		// The sockaddr_in gets family 2 at offset 0, the port at 2 and the address at 4. Port and
		// address are stored exactly as passed, so the caller must already supply them in network
		// byte order.
		sockaddr_in* ptr2 = (sockaddr_in*)calloc(1u, 16u);
		if (ptr2 == null) {
			free(ptr);
			return null;
		}

		*(short*)ptr2 = 2;
		*(ushort*)((byte*)ptr2 + 2) = wPort;
		*(uint*)((byte*)ptr2 + 4) = dwAddress;
		*(int*)((byte*)ptr + 4) = 2;
		*(int*)((byte*)ptr + 8) = iSocketType;
		*(int*)((byte*)ptr + 12) = iProtocol;
		*(int*)((byte*)ptr + 16) = 16;
		*(sockaddr_in**)((byte*)ptr + 24) = ptr2;
		return ptr;
	}

	/// <summary>
	/// Copies the string, including its terminator, into a calloc block of strlen+1 bytes that the
	/// caller must release with free. Null input and allocation failure both return null.
	/// </summary>
	public unsafe static sbyte* WspiapiStrdup(sbyte* pszString) {
		if (pszString == null) {
			return null;
		}
		uint size = strlen(pszString) + 1u;
		sbyte* ptr = (sbyte*)calloc(1u, size);
		if (ptr == null) {
			return null;
		}
		sbyte* ptr2 = pszString;
		sbyte* dest = ptr;
		sbyte b;
		do {
			b = *ptr2;
			*dest = b;
			ptr2++;
			dest++;
		}
		while (b != 0);
		return ptr;
	}

	/// <summary>
	/// Walks the ai_next chain and frees each node's canonical name, its address and then the node
	/// itself. A null head does nothing.
	/// </summary>
	public unsafe static void WspiapiLegacyFreeAddrInfo(addrinfo* ptHead) {
		addrinfo* ptr = ptHead;
		if (ptHead != null) {
			do {
				void* canonName = *(void**)((byte*)ptHead + 20);
				if (canonName != null) {
					free(canonName);
				}
				void* sockaddr = *(void**)((byte*)ptHead + 24);
				if (sockaddr != null) {
					free(sockaddr);
				}
				// The next pointer must be read before the current node is freed, because
				// afterwards that memory is no longer valid.
				ptHead = *(addrinfo**)((byte*)ptHead + 28);
				free(ptr);
				ptr = ptHead;
			}
			while (ptHead != null);
		}
	}
}

public partial class ArchiveX {
	/// <summary>
	/// Backing array; it can be larger than the archive it holds and is replaced when CheckBuf
	/// grows it.
	/// </summary>
	byte[] m_Buf;
	int m_BufSize;
	/// <summary>
	/// Read/write cursor as an absolute index into m_Buf.
	/// </summary>
	int m_Pos;
	/// <summary>
	/// Archive length in bytes counted from m_StartIndex, including the 8-byte header. GetBytes and
	/// the list loaders rely on this meaning.
	/// </summary>
	int m_Size;
	int m_Count;
	int m_StartIndex;
	sbyte m_Version;

	/// <summary>
	/// Size and position both start at 8, so the first value is written just after the header area.
	/// </summary>
	public ArchiveX(int bufsize) {
		m_BufSize = bufsize;
		byte[] buf = new byte[m_BufSize];
		buf.Initialize();
		m_Buf = buf;
		m_Size = 8;
		m_Pos = m_Size;
		m_Count = 0;
		m_StartIndex = 0;
	}

	/// <summary>
	/// Same as the sized constructor, with an initial capacity of 1000 bytes.
	/// </summary>
	public ArchiveX() {
		m_BufSize = 1000;
		byte[] buf = new byte[m_BufSize];
		buf.Initialize();
		m_Buf = buf;
		m_Size = 8;
		m_Pos = m_Size;
		m_Count = 0;
		m_StartIndex = 0;
	}

	public byte[] Buffer {
		get {
			return m_Buf;
		}
	}

	public int Size {
		get {
			return m_Size;
		}
	}

	public int Count {
		get {
			return m_Count;
		}
	}

	public int Position {
		get {
			return m_Pos;
		}
	}

	public int StartIndex {
		get {
			return m_StartIndex;
		}
	}

	public sbyte Version {
		get {
			return m_Version;
		}
	}

	/// <summary>
	/// Returns a copy of exactly m_Size bytes starting at m_StartIndex, so the result includes the
	/// header.
	/// </summary>
	public byte[] GetBytes() {
		byte[] bytes = new byte[m_Size];
		bytes.Initialize();
		Array.Copy(m_Buf, m_StartIndex, bytes, 0, m_Size);
		return bytes;
	}

	/// <summary>
	/// Moves the cursor back to the first payload byte (StartIndex + 8) for rereading; the size is
	/// not changed.
	/// </summary>
	public void Reset() {
		m_Pos = 8;
		m_Pos = m_StartIndex + m_Pos;
	}

	/// <summary>
	/// A null array is treated as zero-length and still forwarded, so the three-argument overload
	/// decides what an empty entry looks like.
	/// </summary>
	public void AddByteArray(byte[] val) {
		int length;
		if (val == null) {
			length = 0;
		}
		else {
			length = val.Length;
		}
		AddByteArray(val, 0, length);
	}

	/// <summary>
	/// Doubles the capacity until m_Pos + len is strictly below it, copying the old contents to the
	/// front of each new array. For example, with capacity 1000, position 990 and len 20, 1010
	/// &gt;= 1000, so the capacity becomes 2000. Because the test uses &gt;=, at least one spare
	/// byte always remains.
	/// </summary>
	void CheckBuf(int len) {
		if (m_Pos + len >= m_BufSize) {
			do {
				byte[] tmp = m_Buf;
				m_BufSize = m_BufSize << 1;
				byte[] buf = new byte[m_BufSize];
				buf.Initialize();
				m_Buf = buf;
				tmp.CopyTo(m_Buf, 0);
			}
			while (m_Pos + len >= m_BufSize);
		}
	}
}

/// <summary>
/// Integer list with a hand-managed array that starts with 128 slots and doubles when full.
/// </summary>
internal class IntList {
	int m_Size;
	int m_Count;
	int[] m_Items;

	public IntList() {
		Clear();
	}

	/// <summary>
	/// Writes the count and then each item. The format is the same one IntArrayList uses, so either
	/// type can read what the other wrote.
	/// </summary>
	public void Save(ArchiveX ar) {
		ar.AddInt32(m_Count);
		int index = 0;
		if (0 < Count) {
			do {
				ar.AddInt32(m_Items[index]);
				index++;
			}
			while (index < Count);
		}
	}

	/// <summary>
	/// Rejects a count that could not fit in the bytes left. For example, with StartIndex 0, Size
	/// 48 and Position 12 after reading the count, at most (48 - 12) / 4 = 9 items are allowed. The
	/// list's previous contents are replaced, not appended to.
	/// </summary>
	public void Load(ArchiveX ar) {
		int count = ar.GetInt32();
		if (count < 0 || count > (ar.StartIndex + ar.Size - ar.Position) / 4) {
			throw new FormatException("Invalid item count.");
		}
		m_Count = count;
		// Doubles capacity until it exceeds the count and then allocates a fresh array. Old items
		// are not copied, since every slot up to the count is overwritten next.
		if (m_Count >= m_Size) {
			do {
				m_Size = m_Size << 1;
			}
			while (m_Count >= m_Size);
			m_Items = new int[m_Size];
		}
		int index = 0;
		if (0 < m_Count) {
			do {
				m_Items[index] = ar.GetInt32();
				index++;
			}
			while (index < m_Count);
		}
	}

	/// <summary>
	/// Takes the instance lock, and doubles and copies the array when every slot is used before
	/// appending.
	/// </summary>
	public void Add(int v) {
		object sync = this;
		Monitor.Enter(sync);
		if (m_Size == m_Count) {
			int[] tmp = m_Items;
			m_Size = m_Size << 1;
			int[] items = new int[m_Size];
			items.Initialize();
			m_Items = items;
			tmp.CopyTo(m_Items, 0);
		}
		m_Items[m_Count] = v;
		m_Count++;
		Monitor.Exit(sync);
	}

	public int Count {
		get {
			return m_Count;
		}
	}

	public int get_Item(int i) {
		return m_Items[i];
	}

	public void Clear() {
		m_Size = 128;
		int[] items = new int[m_Size];
		items.Initialize();
		m_Items = items;
		m_Count = 0;
	}

	/// <summary>
	/// Linear scan that returns the index of the first match, or -1.
	/// </summary>
	public int Find(int v) {
		int index = 0;
		if (0 < m_Count) {
			do {
				if (m_Items[index] == v) {
					return index;
				}
				index++;
			}
			while (index < m_Count);
		}
		return -1;
	}

	/// <summary>
	/// Removes by index: the count is decremented and later items shift left by one. For example,
	/// with [5,7,9], Remove(0) leaves count 2 and items [7,9]. Removing the last index only
	/// decrements the count.
	/// </summary>
	public void Remove(int i) {
		m_Count--;
		int index = i;
		if (i < m_Count) {
			do {
				int next = index + 1;
				m_Items[index] = m_Items[next];
				index = next;
			}
			while (index < m_Count);
		}
	}
}

/// <summary>
/// ArrayList of boxed ints with the same archive format as IntList.
/// </summary>
internal class IntArrayList : ArrayList {
	public void Save(ArchiveX ar) {
		ar.AddInt32(Count);
		int index = 0;
		if (0 < Count) {
			do {
				ar.AddInt32(GetItem(index));
				index++;
			}
			while (index < Count);
		}
	}

	/// <summary>
	/// Uses the same count check as IntList.Load, but appends the loaded values after any existing
	/// items instead of replacing them.
	/// </summary>
	public void Load(ArchiveX ar) {
		uint remaining;
		int count = ar.GetInt32();
		if (count < 0 || count > (ar.StartIndex + ar.Size - ar.Position) / 4) {
			throw new FormatException("Invalid item count.");
		}
		if (0 < count) {
			remaining = (uint)count;
			do {
				Add(ar.GetInt32());
				remaining -= 1u;
			}
			while (remaining > 0u);
		}
	}

	public void Add(int v) {
		base.Add(v);
	}

	public int GetItem(int i) {
		return (int)base[i];
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public bool Contains(int v) {
		return base.Contains(v);
	}

	public int IndexOf(int v) {
		return base.IndexOf(v);
	}

	/// <summary>
	/// Removes by value, not by index: only the first element equal to v is removed.
	/// </summary>
	public void Remove(int v) {
		base.Remove(v);
	}
}

internal class K2Bytes
{
}

internal class CSingleTimerItem {
	public CSingleTimerFunc m_Func;
	public object m_State;
	public CSingleTimerItem(CSingleTimerFunc func, object state) {
		m_Func = func;
		m_State = state;
	}
}

/// <summary>
/// Keeps three parallel lists sorted by due time, where index i in each list belongs to the same
/// entry. m_Times also serves as the lock for all three lists.
/// </summary>
public class CSingleTimer {
	public ArrayList m_Times;
	public ArrayList m_Funcs;
	public ArrayList m_States;
	public AutoResetEvent m_Event;
	public bool m_Running;
	public Thread m_Thread;

	public CSingleTimer() {
		m_Times = new ArrayList();
		m_Funcs = new ArrayList();
		m_States = new ArrayList();
		m_Event = new AutoResetEvent(false);
		m_Running = true;
		// Background thread, so a pending timer does not keep the process alive.
		m_Thread = new Thread(ThreadFunc);
		m_Thread.IsBackground = true;
		m_Thread.Start();
	}

	/// <summary>
	/// Each pass computes the wait until the head entry is due under the lock. The wait is -1
	/// (infinite) when the list is empty and is clamped to 0 when the entry is overdue; for
	/// example, a head due in 250 ms gives WaitOne(250). The pass also remembers the head's state.
	/// Add and Remove set the event when the head changes, which wakes the wait early so the next
	/// pass recomputes it.
	/// </summary>
	public void ThreadFunc() {
		if (m_Running) {
			do {
				int timeout = 0;
				object state = null;
				Monitor.Enter(m_Times);
				if (m_Times.Count == 0) {
					timeout = -1;
				}
				else {
					TimeSpan timeSpan = ((DateTime)m_Times[0]).Subtract(DateTime.Now);
					timeout = (int)timeSpan.TotalMilliseconds;
					if (timeout < 0) {
						timeout = 0;
					}
					state = m_States[0];
				}
				Monitor.Exit(m_Times);
				bool signaled = m_Event.WaitOne(timeout, false);
				// On timeout the head is fired only if its state still equals the remembered one,
				// because the head may have been removed or replaced during the wait. Otherwise
				// continue jumps to the loop test and the wait is recomputed.
				if (!signaled) {
					object current = null;
					CSingleTimerFunc func = null;
					Monitor.Enter(m_Times);
					if (m_Times.Count != 0) {
						current = m_States[0];
						if (!current.Equals(state)) {
							Monitor.Exit(m_Times);
							continue;
						}
						func = (CSingleTimerFunc)m_Funcs[0];
						m_Funcs.RemoveAt(0);
						m_States.RemoveAt(0);
						m_Times.RemoveAt(0);
					}
					// The lock is released before the callback runs, so the callback can call Add
					// or Remove without blocking the thread.
					Monitor.Exit(m_Times);
					if (func != null) {
						func(current);
					}
				}
			}
			while (m_Running);
		}
	}

	/// <summary>
	/// BinarySearch returns the complement of the insertion point when the time is absent, which
	/// keeps the list sorted. For example, with times [10, 20], adding 15 gives ~1, so the index is
	/// 1 and no signal is sent. Only a new head needs to wake the thread so it can shorten its
	/// wait.
	/// </summary>
	public void Add(CSingleTimerFunc func, object state, DateTime time) {
		Monitor.Enter(m_Times);
		int index = m_Times.BinarySearch(time);
		if (index < 0) {
			index = ~index;
		}
		m_Times.Insert(index, time);
		m_Funcs.Insert(index, func);
		m_States.Insert(index, state);
		if (index == 0) {
			m_Event.Set();
		}
		Monitor.Exit(m_Times);
	}

	/// <summary>
	/// Removes the first entry whose state Equals o. Removing the head signals the thread so it
	/// recomputes its wait.
	/// </summary>
	public void Remove(object o) {
		Monitor.Enter(m_Times);
		int index = m_States.IndexOf(o);
		if (index >= 0) {
			m_Times.RemoveAt(index);
			m_Funcs.RemoveAt(index);
			m_States.RemoveAt(index);
			if (index == 0) {
				m_Event.Set();
			}
		}
		Monitor.Exit(m_Times);
	}
}

internal class CSockPoolItem {
	public uint m_Sock;
	public string m_Con;
	public string m_UserName;
	public int m_TimeInPool;
	public CSockPoolItem(uint sock, string con, int timeinpool) {
		m_Sock = sock;
		m_Con = con;
		m_TimeInPool = timeinpool;
	}
}

internal class CSockPool
{
	/// <summary>
	/// Maps each connection string to an inner Hashtable used as a set, with idle items as keys and
	/// null values. Empty inner tables are removed, not kept.
	/// </summary>
	public static Hashtable m_Pool;
	public static CSingleTimer m_Timer;
	public static int m_NewID;

	static CSockPool() {
		m_Pool = new Hashtable();
		m_Timer = new CSingleTimer();
		m_NewID = 0;
	}

	/// <summary>
	/// Takes whichever item the enumerator yields first, which follows hash order rather than
	/// release order. It cancels that item's expiry so its socket is not closed while in use, and
	/// returns null when nothing is pooled for the connection. The timer thread releases its own
	/// lock before calling TimerFunc, so the two locks are never taken in opposite orders.
	/// </summary>
	public static CSockPoolItem GetItem(string con) {
		Monitor.Enter(m_Pool);
		try {
			Hashtable hashtable = (Hashtable)m_Pool[con];
			if (hashtable != null && hashtable.Count > 0) {
				IDictionaryEnumerator enumerator = hashtable.GetEnumerator();
				enumerator.MoveNext();
				CSockPoolItem item = (CSockPoolItem)enumerator.Key;
				hashtable.Remove(item);
				if (hashtable.Count == 0) {
					m_Pool.Remove(con);
				}
				m_Timer.Remove(item);
				return item;
			}
		}
		finally {
			Monitor.Exit(m_Pool);
		}
		return null;
	}

	/// <summary>
	/// Hashtable.Add throws if the same item is already pooled. The item expires m_TimeInPool
	/// seconds after release; for example, 30 gives a deadline 30 s from now. CSockPoolItem as
	/// shown does not override Equals, so the timer later matches it by reference.
	/// </summary>
	public static void Release(CSockPoolItem item) {
		Monitor.Enter(m_Pool);
		try {
			Hashtable hashtable = (Hashtable)m_Pool[item.m_Con];
			if (hashtable == null) {
				hashtable = new Hashtable();
				m_Pool.Add(item.m_Con, hashtable);
			}
			hashtable.Add(item, null);
			DateTime time = DateTime.Now.AddSeconds(item.m_TimeInPool);
			m_Timer.Add(TimerFunc, item, time);
		}
		finally {
			Monitor.Exit(m_Pool);
		}
	}

	/// <summary>
	/// The Contains check covers an item that GetItem took after the timer had already dequeued it,
	/// so only a socket still idle in the pool is closed.
	/// </summary>
	public static void TimerFunc(object state) {
		Monitor.Enter(m_Pool);
		try {
			Hashtable hashtable = (Hashtable)m_Pool[((CSockPoolItem)state).m_Con];
			if (hashtable != null && hashtable.Contains(state)) {
				hashtable.Remove(state);
				if (hashtable.Count == 0) {
					m_Pool.Remove(((CSockPoolItem)state).m_Con);
				}
				Module.closesocket(((CSockPoolItem)state).m_Sock);
			}
		}
		finally {
			Monitor.Exit(m_Pool);
		}
	}
}
