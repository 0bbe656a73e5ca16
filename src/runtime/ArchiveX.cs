/*
 * Writes and reads a message's items in sequence with no type tags, so Get calls must follow the
 * order of the Add calls. Integers take 4 little-endian bytes; a string or byte array is a 4-byte
 * count, -1 for null, then UTF-16 code units or raw bytes.
 */
using System;
using System.Buffers.Binary;
using System.Text;

public partial class ArchiveX {
	// A received message: its header, then its items.
	public ArchiveX(byte[] bytes) {
		m_Buf = bytes;
		m_BufSize = bytes.Length;
		m_Size = BinaryPrimitives.ReadInt32LittleEndian(new ReadOnlySpan<byte>(bytes, 4, 4));
		m_Version = (sbyte)bytes[1];
		// Items start after the 8-byte header, whose byte 1 is the version and bytes 4 to 7 the
		// size.
		m_Pos = 8;
		m_Count = 0;
		m_StartIndex = 0;
	}

	public void Update() {
		m_Size = m_Pos - m_StartIndex;
	}

	public void AddInt32(int val) {
		CheckBuf(4);
		BinaryPrimitives.WriteInt32LittleEndian(new Span<byte>(m_Buf, m_Pos, 4), val);
		m_Pos += 4;
		m_Count++;
	}

	public int GetInt32() {
		int val = BinaryPrimitives.ReadInt32LittleEndian(new ReadOnlySpan<byte>(m_Buf, m_Pos, 4));
		m_Pos += 4;
		return val;
	}

	public void AddString(string val) {
		if (val == null) {
			AddInt32(-1);
		}
		else {
			AddInt32(val.Length);
			// Two bytes per char: "héllo" adds 4 + 10 bytes.
			CheckBuf(val.Length * 2);
			m_Pos += Encoding.Unicode.GetBytes(val, 0, val.Length, m_Buf, m_Pos);
		}
	}

	public string GetString() {
		int len = GetInt32();
		if (len < 0) {
			return null;
		}
		string val = Encoding.Unicode.GetString(m_Buf, m_Pos, len * 2);
		m_Pos += len * 2;
		return val;
	}

	public void AddByteArray(byte[] val, int offset, int len) {
		if (val == null) {
			AddInt32(-1);
		}
		else {
			AddInt32(len);
			CheckBuf(len);
			Array.Copy(val, offset, m_Buf, m_Pos, len);
			m_Pos += len;
		}
	}

	public byte[] GetByteArray() {
		int len = GetInt32();
		if (len < 0) {
			return null;
		}
		byte[] val = new byte[len];
		Array.Copy(m_Buf, m_Pos, val, 0, len);
		m_Pos += len;
		return val;
	}
}
