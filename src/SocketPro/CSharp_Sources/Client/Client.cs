/*
 * Connects to a server described by a connection string, then optionally authenticates and reads
 * server information. The socket is either reused from a pool keyed by server and port, or opened
 * fresh. ParseConStr turns the string into a Hashtable with uppercase keys, which Connect and
 * AuthenticateWindows read. Call sends archives over m_Sock, and Close either returns the socket
 * to the pool or closes it. Connect must run before Call, and any failure in Connect closes the
 * socket and is rethrown through Throw.
 */
using System;
using System.Collections;
using System.Text;
using System.Timers;

namespace QUAVAZA
{
	enum AuthType
	{
		Windows, External, Anonymous, None
	};
}

public partial class Client
{
	internal uint m_Sock;
	internal string m_Server;
	internal string m_CallAss;
	internal QUAVAZA.AuthType m_AuthType;
	internal string m_SecurityPackage;
	internal bool m_Encrypt;
	internal bool m_Sign;
	internal string m_ServerName;
	internal Hashtable m_ConStr;
	internal int m_Timeout;
	internal int m_InternalTimeInPool;
	internal int m_TimeInPool;
	internal CSockPoolItem m_SockPoolItem;
	internal bool m_Authenticate;
	internal sbyte m_Version;
	public ArchiveX Connect( string Server, int Port, string ConStr)
	{
		try
		{
			m_ConStr = ParseConStr( ConStr );
			// A nonzero TIMEINPOOL turns pooling on; when the key is absent, m_InternalTimeInPool
			// decides instead.
			string ts = (string)m_ConStr[ "TIMEINPOOL" ];
			if( ts != null )
				m_TimeInPool = Convert.ToInt32( ts );
			else
				m_TimeInPool = m_InternalTimeInPool;

			string trstr = (string)m_ConStr[ "TIMEOUT" ];
			if( trstr != null )
			{
				try
				{
					// TIMEOUT is read in seconds and kept in milliseconds, so "30" becomes 30000;
					// non-numeric and negative values raise the same message.
					m_Timeout = Convert.ToInt32( trstr ) * 1000;
					if( m_Timeout < 0 )
						throw new Exception( "Invalid timeout value" );
				}
				catch( Exception e )
				{
					throw new Exception( "Invalid timeout value" );
				}
			}
	        
			m_Server = Server;
			if( m_TimeInPool != 0 )
			{
				string ConKey = m_Server + ":" + Convert.ToString( Port );
				// Pooled sockets that fail Reset are skipped and the next item is fetched, until
				// one resets or the pool returns null.
				do
				{
					m_SockPoolItem = CSockPool.GetItem( ConKey );
				}
				while( m_SockPoolItem != null && ( m_SockPoolItem != null && !Reset( m_SockPoolItem.m_Sock ) ) );
				if( m_SockPoolItem == null )
					m_SockPoolItem = new CSockPoolItem( InternalConnect( m_Server, Port, m_Timeout ), ConKey, m_TimeInPool );
				m_Sock = this.m_SockPoolItem.m_Sock;
			}
			else
				m_Sock = InternalConnect( m_Server, Port, m_Timeout );

			ArchiveX ar = null;
			if( m_Authenticate )
			{
				// Windows is the default; AUTHENTICATION selects another type case-insensitively,
				// unknown values keep Windows, and ANONYMOUS=True overrides both.
				m_AuthType = QUAVAZA.AuthType.Windows;
				string New = (string)m_ConStr[ "AUTHENTICATION" ];
				if( New != null )
				{
					if( String.Compare( New, "External", true ) == 0 )
						m_AuthType = QUAVAZA.AuthType.External;
					else if( String.Compare( New, "None", true ) == 0 )
						m_AuthType = QUAVAZA.AuthType.None;
					else if( String.Compare( New, "Anonymous", true ) == 0 )
						m_AuthType = QUAVAZA.AuthType.Anonymous;
				}
				string b = (string)m_ConStr[ "ANONYMOUS" ];
				if( b != null && String.Compare( b, "True", true ) == 0 )
					m_AuthType = QUAVAZA.AuthType.Anonymous;

				switch( m_AuthType )
				{
					case QUAVAZA.AuthType.Windows:
						ar = AuthenticateWindows();
						break;
					case QUAVAZA.AuthType.External:
						ar = AuthenticateExternal( ConStr );
						break;
					case QUAVAZA.AuthType.Anonymous:
						ar = AuthenticateExternal( "Anonymous" );
						break;
					// With None, ar stays null, so Connect returns null without authenticating.
					default:
						break;
				}
			}

			GetInformation();
			return ar;
		}
		catch( Exception ex )
		{
			// Closing first means a failed connect never holds the socket; Throw always throws, so
			// the final return is never reached.
			Close();
			Throw( "Communication error with server", ex );
		}
		return null;
	}

	public ArchiveX Call( ArchiveX ar, int hdr )
	{
		return InternalCall( m_Sock, ar, hdr );
	}

	public void Close()
	{

		// Zero marks a closed client, so calling Close again does nothing.
		if( m_Sock != 0 )
		{
			if( m_TimeInPool != 0 )
				CSockPool.Release( m_SockPoolItem );
			else
				Module.closesocket( m_Sock );

			m_Sock = 0;
		}
	}

	public sbyte Version
	{
		get
		{
			return m_Version;
		}
	}
	
	public string ServerName
	{
		get
		{
			return m_ServerName;
		}
	}

	public bool RunningOnServer
	{
		get
		{
			// True when the server's reported name matches the local computer name, ignoring case.
			return String.Compare( m_ServerName, GetComputerNameW(), true ) == 0;
		}
	}

	internal ArchiveX AuthenticateWindows()
	{
		string dom = (string)m_ConStr[ "DOMAIN" ];
		string user = (string)m_ConStr[ "USER" ];
		string password = (string)m_ConStr[ "PASSWORD" ];
		string package = (string)m_ConStr[ "SECURITYPACKAGE" ];
		// An absent or blank package list falls back to trying Kerberos, then NTLM.
		if( package != null )
		{
			package = package.Trim();
			if( package.Length == 0 )
				package = "Kerberos,NTLM";
		}
		else
			package = "Kerberos,NTLM";
		char[] delimiterChars={','};
		string[] packs = package.Split( delimiterChars );
		bool vv = false;
		ArchiveX ar2 = null;
		// Packages are tried in order and failures are swallowed; if Kerberos fails but NTLM
		// succeeds, NTLM's result is returned.
		for( int n = 0; n<packs.Length; n++ )
		{
			try
			{
				ar2 = Authenticate( dom, user, password, packs[ n ] );
				vv = true;
				break;
			}
			catch(Exception ex)
			{
			}
		}
		if( !vv )
		{
			Close();
			throw new Exception( "Authentication with server failed" );
		}
		return ar2;
	}
	
	internal ArchiveX AuthenticateExternal( string constr )
	{
		// The request is a two-string archive, a label followed by the given string, sent with
		// header 2.
		ArchiveX vv = new ArchiveX();
		vv.AddString( "AuthConStr" );
		vv.AddString( constr );
		vv.Update();
		return Call( vv, 2 );
	}

	internal void Throw( string s, Exception e )
	{
		Exception b = e.GetBaseException();
		if( b == null )
			b = e;
		// Exceptions whose base source matches m_CallAss are rethrown unchanged; all others are
		// replaced by the generic message.
		if( String.Compare( b.Source, m_CallAss, true ) == 0 )
			throw e;
		throw new Exception( s );
	}

	internal Hashtable ParseConStr( string constr )
	{
		Hashtable vv = new Hashtable();
		try
		{
			// Bracketed form: in "[;]A=1;B=2" the character between the brackets is the delimiter.
			// Keys are uppercased and trimmed, values are kept as given, a repeated key keeps its
			// last value, and segments without '=' are skipped.
			if( constr.Length > 2 && constr[ 0 ] == '[' && constr[ 2 ] == ']' )
			{
				char bd = constr[ 1 ];
				char[] delimiterChars={ bd };
				string[] ss = constr.Substring( 3 ).Split( delimiterChars );
				Int32 len = ss.Length;
				for( int n = 0; n<len; n++ )
				{
					int offset = ss[ n ].IndexOf( '=' );
					if( offset > -1 )
					{
						string key = ss[ n ].Substring( 0, offset ).ToUpper().Trim();
						vv.Remove( key );
						vv.Add( key, ss[ n ].Substring( offset + 1 ) );
					}
				}
			}
			else
			{
				if( String.Compare( constr, "Anonymous", true ) == 0 )
				{
					vv.Add( "ANONYMOUS", "True" );
				}
				else
				{
					// Plain form "domain,user,password" needs at least three parts. Commas after
					// the second are rejoined, so "d,u,a,b" gives the password "a,b".
					char[] s1 = {','};
					string[] ss = constr.Split( s1 );
					if( ss.Length < 3 )
						return vv;
					StringBuilder tmp = new StringBuilder();
					for( Int32 n = 2; n<ss.Length; n++ )
					{
						if( n > 2 )
							tmp.Append( "," );
						tmp.Append( ss[ n ] );
					}
					vv.Add( "DOMAIN", ss[ 0 ].Trim() );
					vv.Add( "USER", ss[ 1 ].Trim() );
					vv.Add( "PASSWORD", tmp.ToString() );
				}
			}
		}
		catch( Exception ex )
		{
		}
		return vv;
	}
}
