using System.Collections;
using System.Net.Sockets;

internal partial class Module {
	// The connected sockets, by the handle that Client and CSockPool hold.
	public static Hashtable m_Sockets = Hashtable.Synchronized(new Hashtable());

	public static int closesocket(uint s) {
		Socket sock = (Socket)m_Sockets[s];
		if (sock == null) {
			return -1;
		}
		m_Sockets.Remove(s);
		sock.Close();
		return 0;
	}
}
