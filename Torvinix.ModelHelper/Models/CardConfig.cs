/*
 * Plain data classes for card-reading settings. CardConfig groups the CSN, Wiegand and
 * TorvinixSmartCardConfig options, and SmartCardFormat carries the MifareCard and DesfireCard key
 * and data-layout settings. None of the classes has methods. Any rule that links fields, such as a
 * key matching its confirm copy, is kept by the code that fills or reads these objects.
 */
using System.Collections.Generic;

namespace Torvinix.ModelHelper.Models
{
	public class CardConfig
	{
		public CSNCardConfig csnCardConfig { get; set; }
		public WiegandCardConfig wiegandCardConfig { get; set; }
		public TorvinixSmartCardConfig torvinixSmartCardConfig { get; set; }
	}

	public class CSNCardConfig
	{
		/// <summary>
		/// The use flags here and in the sibling classes are typed as byte rather than bool, so any
		/// value from 0 to 255 can be stored; nothing limits them to 0 or 1.
		/// </summary>
		public byte useCSN { get; set; }
		public byte byteOrder { get; set; }
		public byte useformatType { get; set; }
		public byte csnWiegandFormat { get; set; }
	}

	public class WiegandCardConfig
	{
		public byte useWiegand { get; set; }
		public byte wiegandFormat { get; set; }
		/// <summary>
		/// The list of ints sits beside the ushort mask below, and nothing in this class derives
		/// one from the other, so a caller that changes one must update the other itself.
		/// </summary>
		public List<int> inputmaskformatlist { get; set; }
		public ushort wiegandInputMask { get; set; }
	}

	public class TorvinixSmartCardConfig
	{
		public byte useTorvinixSmartCard { get; set; }
		public byte torvinixSCLayout { get; set; }
		public byte torvinixSCOutputByteOrder { get; set; }
	}

	public class SmartCardFormat
	{
		public byte useSmartCard { get; set; }
		public string smartCardName { get; set; }
		public byte useSecondaryKey { get; set; }
		public MifareCard mifareCard { get; set; }
		public DesfireCard desfireCard { get; set; }
	}

	public class MifareCard
	{
		public byte useMifarePrimaryKey { get; set; }
		/// <summary>
		/// Each key array is paired with a confirm copy; the pair is not compared here, and nothing
		/// fixes the array length.
		/// </summary>
		public byte[] primaryKey { get; set; }
		public byte[] confirmPrimaryKey { get; set; }
		public byte useMifareSecondaryKey { get; set; }
		public byte[] secondaryKey { get; set; }
		public byte[] confirmSecondaryKey { get; set; }
		public ushort blockIndex { get; set; }
		public ushort skipBytes { get; set; }
		public ushort dataSize { get; set; }
	}

	public class DesfireCard
	{
		public byte useDesfireAdvanced { get; set; }
		public byte useDesfirePrimaryKey { get; set; }
		public byte[] primaryKey { get; set; }
		public byte[] confirmPrimaryKey { get; set; }
		public byte useDesfireSecondaryKey { get; set; }
		public byte[] secondaryKey { get; set; }
		public byte[] confirmSecondaryKey { get; set; }
		public byte[] appMasterKey { get; set; }
		public byte[] confirmAppMasterKey { get; set; }
		public byte[] readAccessKey { get; set; }
		public byte[] confirmReadAccessKey { get; set; }
		public ushort appID { get; set; }
		public byte encryptionType { get; set; }
		public ushort skipBytes { get; set; }
		public ushort appMasterKeyIndex { get; set; }
		public ushort fileReadAccessKeyIndex { get; set; }
		public ushort fileID { get; set; }
		public ushort dataSize { get; set; }
	}

}
