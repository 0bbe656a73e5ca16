/*
 * Opens TCP connections and runs the request and reply exchange beneath Client, plus reset, server
 * information and Negotiate authentication built on that exchange. Each connected Socket is kept
 * in Module.m_Sockets under its handle cast to uint, and that number is the sock the other methods
 * take. InternalCall writes the 8-byte header into the archive's own buffer, sends Size bytes,
 * then reads an 8-byte reply header and the rest; a negative reply type turns the reply's first
 * string into an exception.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;

// Message types: 0 reset, 1 a Windows authentication step, 2 external authentication,
// 3 server information; all others are the application's.
public partial class Client
{
	public Client()
	{
		m_Authenticate = true;
		m_CallAss = Assembly.GetExecutingAssembly().GetName().Name;
	}

	internal uint InternalConnect( string server, int port, int timeout )
	{
		Socket s = new Socket( SocketType.Stream, ProtocolType.Tcp );
		s.ReceiveTimeout = timeout;
		try
		{
			// Wait(-1) has no limit, so a timeout of 0 means none; any failure or timeout closes
			// the socket before rethrowing.
			if( !s.ConnectAsync( server, port ).Wait( timeout == 0 ? -1 : timeout ) )
				throw new TimeoutException();
		}
		catch( Exception )
		{
			s.Close();
			throw;
		}
		uint sock = (uint)s.Handle;
		Module.m_Sockets[ sock ] = s;
		return sock;
	}

	internal unsafe ArchiveX InternalCall( uint sock, ArchiveX ar, int hdr )
	{
		fixed( byte* p = &ar.Buffer[ ar.StartIndex ] )
		{
			Module.InitClientHeader( (ClientHeader*)p, (sbyte)hdr, (uint)ar.Size );
		}
		NetworkStream ns = new NetworkStream( (Socket)Module.m_Sockets[ sock ] );
		ns.Write( ar.Buffer, ar.StartIndex, ar.Size );
		byte[] reply = new byte[ 8 ];
		ns.ReadExactly( reply, 0, 8 );
		// Bytes 4 to 7 give the whole length, header included: a value of 20 grows the buffer to
		// 20 bytes and the next read fills bytes 8 to 19.
		Array.Resize( ref reply, BitConverter.ToInt32( reply, 4 ) );
		ns.ReadExactly( reply, 8, reply.Length - 8 );
		ArchiveX ret = new ArchiveX( reply );
		if( (sbyte)reply[ 0 ] < 0 )
			throw new Exception( ret.GetString() );
		return ret;
	}

	internal bool Reset( uint sock )
	{
		try
		{
			InternalCall( sock, new ArchiveX(), 0 );
			return true;
		}
		catch( Exception )
		{
			Module.closesocket( sock );
			return false;
		}
	}

	internal void GetInformation()
	{
		ArchiveX ar = Call( new ArchiveX(), 3 );
		m_ServerName = ar.GetString();
		m_Version = ar.Version;
	}

	internal string GetComputerNameW()
	{
		return Environment.MachineName;
	}

	internal ArchiveX Authenticate( string dom, string user, string password, string package )
	{
		NegotiateAuthenticationClientOptions options = new NegotiateAuthenticationClientOptions();
		options.Package = package;
		options.TargetName = "HOST/" + m_Server;
		if( user != null )
			options.Credential = new NetworkCredential( user, password, dom );
		using( NegotiateAuthentication auth = new NegotiateAuthentication( options ) )
		{
			NegotiateAuthenticationStatusCode status;
			byte[] token = null;
			ArchiveX ar = null;
			do
			{
				token = auth.GetOutgoingBlob( token, out status );
				// Codes above ContinueNeeded are failures; each non-null token goes out as type 1,
				// and the server's blob comes back as the next input until Completed.
				if( status > NegotiateAuthenticationStatusCode.ContinueNeeded )
					throw new Exception( status.ToString() );
				if( token != null )
				{
					ArchiveX vv = new ArchiveX();
					vv.AddString( package );
					vv.AddByteArray( token );
					vv.Update();
					ar = Call( vv, 1 );
					token = ar.GetByteArray();
				}
			}
			while( status != NegotiateAuthenticationStatusCode.Completed );
			return ar;
		}
	}
}
