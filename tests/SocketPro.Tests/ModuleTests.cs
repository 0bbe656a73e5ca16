/*
 * Tests the runtime types directly: an ArchiveX round trip through raw bytes, IntList and
 * IntArrayList save and load with concurrent adds, refusal of an item count larger than the data,
 * and CSingleTimer running callbacks in time order.
 */
using System;
using System.Buffers.Binary;
using System.Collections;
using System.Threading;
using Xunit;

public class ModuleTests
{
	[Fact]
	public void ArchiveRoundTrip()
	{
		ArchiveX ar = new ArchiveX( 16 );
		ar.AddString( "héllo" );
		ar.AddString( null );
		ar.AddString( "" );
		ar.AddInt32( -7 );
		ar.AddByteArray( new byte[] { 1, 2, 3 } );
		ar.AddByteArray( null );
		ar.Update();
		Assert.Equal( 6, ar.Count );
		// Header 8, "héllo" 4 + 10, null and empty strings 4 each, the int 4, three bytes 4 + 3,
		// null array 4.
		Assert.Equal( 8 + 14 + 4 + 4 + 4 + 7 + 4, ar.Size );
		byte[] bytes = ar.GetBytes();
		Assert.Equal( ar.Size, bytes.Length );
		// Turns the written bytes into a received message by hand, setting the version byte and
		// the total length that the byte[] constructor reads.
		bytes[ 1 ] = 1;
		BinaryPrimitives.WriteInt32LittleEndian( new Span<byte>( bytes, 4, 4 ), bytes.Length );
		ArchiveX back = new ArchiveX( bytes );
		Assert.Equal( 1, back.Version );
		Assert.Equal( bytes.Length, back.Size );
		Assert.Equal( "héllo", back.GetString() );
		Assert.Null( back.GetString() );
		Assert.Equal( "", back.GetString() );
		Assert.Equal( -7, back.GetInt32() );
		Assert.Equal( new byte[] { 1, 2, 3 }, back.GetByteArray() );
		Assert.Null( back.GetByteArray() );
		back.Reset();
		Assert.Equal( "héllo", back.GetString() );
	}

	[Fact]
	public void IntListsSaveAndLoad()
	{
		IntList list = new IntList();
		IntArrayList array = new IntArrayList();
		for( int n = 0; n < 200; n++ )
		{
			list.Add( n * 3 );
			array.Add( -n );
		}
		ArchiveX ar = new ArchiveX();
		list.Save( ar );
		array.Save( ar );
		ar.Update();
		ar.Reset();
		IntList list2 = new IntList();
		IntArrayList array2 = new IntArrayList();
		list2.Load( ar );
		array2.Load( ar );
		Assert.Equal( 200, list2.Count );
		Assert.Equal( 597, list2.get_Item( 199 ) );
		Assert.Equal( array, array2 );
		IntList shared = new IntList();
		Thread[] threads = new Thread[ 8 ];
		for( int t = 0; t < threads.Length; t++ )
		{
			// Eight threads add at once; the count and sum only match if no Add is lost.
			threads[ t ] = new Thread( () => { for( int n = 0; n < 100000; n++ ) shared.Add( n ); } );
			threads[ t ].Start();
		}
		foreach( Thread thread in threads )
			thread.Join();
		Assert.Equal( 800000, shared.Count );
		long sum = 0;
		for( int n = 0; n < shared.Count; n++ )
			sum += shared.get_Item( n );
		// Each thread adds 0 to 99999, giving 99999 * 100000 / 2 = 4999950000, so eight threads
		// give 39999600000, beyond int range.
		Assert.Equal( 8L * 99999 * 100000 / 2, sum );
	}

	[Fact]
	public void IntListsRefuseTooLargeCount()
	{
		ArchiveX ar = new ArchiveX();
		// A count of 2 with only one int after it, so both Load methods must throw.
		ar.AddInt32( 2 );
		ar.AddInt32( 5 );
		ar.Update();
		ar.Reset();
		Assert.Equal( "Invalid item count.", Assert.Throws<FormatException>( () => new IntList().Load( ar ) ).Message );
		ar.Reset();
		Assert.Equal( "Invalid item count.", Assert.Throws<FormatException>( () => new IntArrayList().Load( ar ) ).Message );
	}

	[Fact]
	public void TimerRunsInTimeOrder()
	{
		CSingleTimer timer = new CSingleTimer();
		ArrayList ran = ArrayList.Synchronized( new ArrayList() );
		ManualResetEvent done = new ManualResetEvent( false );
		DateTime now = DateTime.Now;
		timer.Add( s => { ran.Add( s ); done.Set(); }, "c", now.AddMilliseconds( 600 ) );
		// Added out of order and with one removed, the callbacks must run as a, b, c; only c sets
		// done, so waiting on it covers all three.
		timer.Add( s => ran.Add( s ), "a", now.AddMilliseconds( 200 ) );
		timer.Add( s => ran.Add( s ), "removed", now.AddMilliseconds( 300 ) );
		timer.Add( s => ran.Add( s ), "b", now.AddMilliseconds( 400 ) );
		timer.Remove( "removed" );
		Assert.True( done.WaitOne( 5000 ) );
		Assert.Equal( new object[] { "a", "b", "c" }, ran.ToArray() );
	}
}
