// A stand-in for the SocketPro server, so that Client can be run and tested: it answers
// reset (0), Windows (1) and external (2) authentication and server information (3), and
// sends any other request's items back as they came.
using System;
using System.Buffers.Binary;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;

public class Server
{
	internal TcpListener m_Listener;

	public Server( int port )
	{
		m_Listener = new TcpListener( IPAddress.Loopback, port );
		m_Listener.Start();
		Thread t = new Thread( Accept );
		t.IsBackground = true;
		t.Start();
	}

	public int Port
	{
		get
		{
			return ( (IPEndPoint)m_Listener.LocalEndpoint ).Port;
		}
	}

	public static void Main( string[] args )
	{
		new Server( Convert.ToInt32( args[ 0 ] ) );
		Thread.Sleep( Timeout.Infinite );
	}

	void Accept()
	{
		while( true )
		{
			Socket s = m_Listener.AcceptSocket();
			Thread t = new Thread( () => Serve( s ) );
			t.IsBackground = true;
			t.Start();
		}
	}

	void Serve( Socket s )
	{
		NegotiateAuthentication auth = null;
		string package = null;
		NetworkStream ns = new NetworkStream( s, true );
		try
		{
			while( true )
			{
				byte[] msg = new byte[ 8 ];
				if( ns.ReadAtLeast( msg, 8, false ) < 8 )
					break;
				Array.Resize( ref msg, BitConverter.ToInt32( msg, 4 ) );
				ns.ReadExactly( msg, 8, msg.Length - 8 );
				ArchiveX req = new ArchiveX( msg );
				ArchiveX ar = new ArchiveX();
				byte[] reply;
				sbyte type = (sbyte)msg[ 0 ];
				try
				{
					switch( type )
					{
						case 0:
							auth?.Dispose();
							auth = null;
							break;
						case 1:
							string p = req.GetString();
							if( auth == null || p != package )
							{
								auth?.Dispose();
								NegotiateAuthenticationServerOptions options = new NegotiateAuthenticationServerOptions();
								options.Package = p;
								auth = new NegotiateAuthentication( options );
								package = p;
							}
							NegotiateAuthenticationStatusCode status;
							ar.AddByteArray( auth.GetOutgoingBlob( req.GetByteArray(), out status ) );
							if( status > NegotiateAuthenticationStatusCode.ContinueNeeded )
								throw new Exception( "Authentication failed: " + status );
							if( status == NegotiateAuthenticationStatusCode.Completed )
								ar.AddString( auth.RemoteIdentity.Name );
							break;
						case 2:
							req.GetString();
							ar.AddString( AuthenticateExternal( req.GetString() ) );
							break;
						case 3:
							ar.AddString( Environment.MachineName );
							break;
					}
					ar.Update();
					reply = type < 0 || type > 3 ? msg : ar.GetBytes();
				}
				catch( Exception ex )
				{
					auth?.Dispose();
					auth = null;
					ar = new ArchiveX();
					ar.AddString( ex.Message );
					ar.Update();
					reply = ar.GetBytes();
					type = -1;
				}
				reply[ 0 ] = (byte)type;
				reply[ 1 ] = 1;
				BinaryPrimitives.WriteInt32LittleEndian( new Span<byte>( reply, 4, 4 ), reply.Length );
				ns.Write( reply, 0, reply.Length );
			}
		}
		catch( IOException )
		{
		}
		ns.Close();
		auth?.Dispose();
	}

	// "Anonymous", or the USER, PASSWORD and DOMAIN of a line DOMAIN:user:password of the users file.
	static string AuthenticateExternal( string constr )
	{
		if( String.Compare( constr, "Anonymous", true ) == 0 )
			return "Anonymous";
		Hashtable cs = new Client().ParseConStr( constr );
		string dom = (string)cs[ "DOMAIN" ];
		foreach( string line in File.ReadAllLines( Environment.GetEnvironmentVariable( "NTLM_USER_FILE" ) ) )
		{
			string[] ss = line.Split( ':' );
			if( ss.Length == 3 && ( dom == null || String.Compare( dom, ss[ 0 ], true ) == 0 ) && String.Compare( (string)cs[ "USER" ], ss[ 1 ], true ) == 0 && (string)cs[ "PASSWORD" ] == ss[ 2 ] )
				return ss[ 0 ] + "\\" + ss[ 1 ];
		}
		throw new Exception( "Access denied" );
	}
}
