/// <summary>
/// Three sbyte enums with identical members, each giving the same fourteen value kinds the codes 0
/// through 13, so casting a code from one enum to another keeps its member name.
/// </summary>
internal enum ArchiveValueKind : sbyte
{
	XString = 0,
	XInt64 = 1,
	XInt32 = 2,
	XInt16 = 3,
	XDateTime = 4,
	XBool = 5,
	XDouble = 6,
	XDecimal = 7,
	XObject = 8,
	XChar = 9,
	XByte = 10,
	XByteArray = 11,
	XVersion = 12,
	XGuid = 13
}

internal enum ArchiveTypeTag : sbyte
{
	XString = 0,
	XInt64 = 1,
	XInt32 = 2,
	XInt16 = 3,
	XDateTime = 4,
	XBool = 5,
	XDouble = 6,
	XDecimal = 7,
	XObject = 8,
	XChar = 9,
	XByte = 10,
	XByteArray = 11,
	XVersion = 12,
	XGuid = 13
}

internal enum ArchiveItemKind : sbyte
{
	XString = 0,
	XInt64 = 1,
	XInt32 = 2,
	XInt16 = 3,
	XDateTime = 4,
	XBool = 5,
	XDouble = 6,
	XDecimal = 7,
	XObject = 8,
	XChar = 9,
	XByte = 10,
	XByteArray = 11,
	XVersion = 12,
	XGuid = 13
}
