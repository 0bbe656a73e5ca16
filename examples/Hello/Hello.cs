// dotnet run --project examples/Hello -- HOST PORT CONSTR [WORD...]
using System;

public class Hello
{
	public static void Main( string[] args )
	{
		Client client = new Client();
		// args[2] is the connection string; the returned archive, when not null, begins with the
		// authenticated name.
		ArchiveX auth = client.Connect( args[ 0 ], Convert.ToInt32( args[ 1 ] ), args[ 2 ] );
		Console.WriteLine( "ServerName: " + client.ServerName );
		Console.WriteLine( "Version: " + client.Version );
		Console.WriteLine( "RunningOnServer: " + client.RunningOnServer );
		if( auth != null )
			Console.WriteLine( "Authenticated as: " + auth.GetString() );
		ArchiveX ar = new ArchiveX();
		for( int n = 3; n < args.Length; n++ )
			ar.AddString( args[ n ] );
		// Call sends Size bytes and Update is what sets Size, so Update must follow the last Add.
		ar.Update();
		// 100 is outside the reserved message types 0 to 3.
		ArchiveX reply = client.Call( ar, 100 );
		for( int n = 3; n < args.Length; n++ )
			Console.WriteLine( reply.GetString() );
		client.Close();
	}
}
