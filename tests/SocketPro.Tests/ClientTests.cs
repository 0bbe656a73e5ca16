/*
 * Exercises Client against one in-process Server shared by every test, listening on port 0 so the
 * system picks a free port that Connect reads back through Port. The tests cover a plain connect,
 * call and close, socket reuse through the pool, connection errors, and Windows, external and
 * anonymous authentication, checking identities and error messages.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

public class ClientTests
{
	static Server s_Server = new Server( 0 );

	static ArchiveX Connect( Client c, string constr )
	{
		return c.Connect( "localhost", s_Server.Port, constr );
	}

	[Fact]
	public void ConnectCallClose()
	{
		Client c = new Client();
		// With AUTHENTICATION=None, Connect returns null instead of an identity.
		Assert.Null( Connect( c, "[;]AUTHENTICATION=None" ) );
		Assert.Equal( Environment.MachineName, c.ServerName );
		Assert.Equal( 1, c.Version );
		Assert.True( c.RunningOnServer );
		ArchiveX ar = new ArchiveX();
		ar.AddString( "hello" );
		ar.AddInt32( 42 );
		ar.Update();
		ArchiveX reply = c.Call( ar, 100 );
		Assert.Equal( "hello", reply.GetString() );
		Assert.Equal( 42, reply.GetInt32() );
		// Taken before Close so the Socket can still be checked afterwards.
		Socket s = (Socket)Module.m_Sockets[ c.m_Sock ];
		c.Close();
		Assert.True( s.SafeHandle.IsClosed );
	}

	[Fact]
	public void PoolKeepsThenClosesSocket()
	{
		Client c = new Client();
		Connect( c, "[;]AUTHENTICATION=None;TIMEINPOOL=1" );
		Socket s = (Socket)Module.m_Sockets[ c.m_Sock ];
		c.Close();
		// With TIMEINPOOL=1, Close keeps the socket open, a second client with the same connection
		// string gets the same Socket, and after a 2-second sleep the socket is expected to be
		// closed.
		Assert.False( s.SafeHandle.IsClosed );
		Client c2 = new Client();
		Connect( c2, "[;]AUTHENTICATION=None;TIMEINPOOL=1" );
		Assert.Same( s, Module.m_Sockets[ c2.m_Sock ] );
		c2.Close();
		Thread.Sleep( 2000 );
		Assert.True( s.SafeHandle.IsClosed );
	}

	[Fact]
	public void ConnectErrors()
	{
		Exception e = Assert.Throws<Exception>( () => Connect( new Client(), "[;]AUTHENTICATION=None;TIMEOUT=abc" ) );
		Assert.Equal( "Invalid timeout value", e.Message );
		// A port just freed by a stopped listener most likely has nothing listening, so the
		// connect fails.
		TcpListener l = new TcpListener( IPAddress.Loopback, 0 );
		l.Start();
		int port = ( (IPEndPoint)l.LocalEndpoint ).Port;
		l.Stop();
		e = Assert.Throws<Exception>( () => new Client().Connect( "localhost", port, "[;]AUTHENTICATION=None" ) );
		Assert.Equal( "Communication error with server", e.Message );
	}

	[Fact]
	public void WindowsAuthentication()
	{
		Assert.Equal( "TESTDOM\\alice", Connect( new Client(), "[;]DOMAIN=TESTDOM;USER=alice;PASSWORD=secret" ).GetString() );
		Assert.Equal( "TESTDOM\\alice", Connect( new Client(), "TESTDOM,alice,secret" ).GetString() );
		Exception e = Assert.Throws<Exception>( () => Connect( new Client(), "TESTDOM,alice,wrong" ) );
		Assert.Equal( "Authentication with server failed", e.Message );
	}

	[Fact]
	public void ExternalAuthentication()
	{
		Assert.Equal( "TESTDOM\\alice", Connect( new Client(), "[;]AUTHENTICATION=External;USER=alice;PASSWORD=secret" ).GetString() );
		Exception e = Assert.Throws<Exception>( () => Connect( new Client(), "[;]AUTHENTICATION=External;USER=alice;PASSWORD=bad" ) );
		Assert.Equal( "Access denied", e.Message );
	}

	[Fact]
	public void AnonymousAuthentication()
	{
		Assert.Equal( "Anonymous", Connect( new Client(), "Anonymous" ).GetString() );
	}
}
