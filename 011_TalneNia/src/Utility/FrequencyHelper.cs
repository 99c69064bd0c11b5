/*
 * Maps a physical channel number to a frequency string for two channel plans, QAM and ATSC. Each
 * method fills its own static dictionary on its first call and reuses it afterwards. It returns
 * the stored string when the key exists and "57.000000" otherwise. Channels 2 to 13 hold the same
 * strings in both tables, and the plans differ from channel 14 upward.
 */
using System.Collections.Generic;



namespace TalneNia.Utility
{
	/// <summary>
	/// Static only: the two tables are built lazily and live for the life of the process, separate
	/// from each other.
	/// </summary>
	public class FrequencyHelper
	{
		/// <summary>
		/// Built on the first GetATSCFrequency call; holds keys 2 to 83.
		/// </summary>
		private static Dictionary<int, string> frequencyLookupATSC;
		/// <summary>
		/// Built on the first GetQAMFrequency call; holds keys 2 to 158.
		/// </summary>
		private static Dictionary<int, string> frequencyLookupQAM;

		/// <summary>
		/// The first call builds the table and later calls only look it up. Any channel outside 2
		/// to 158, including zero and negative numbers, gets the same string as channel 2.
		/// </summary>
		public static string GetQAMFrequency (int physicalChannel)
		{
			// The null check is the only guard against rebuilding, so the table is filled once and
			// never changed afterwards.
			if (FrequencyHelper.frequencyLookupQAM == null) {
				FrequencyHelper.frequencyLookupQAM = new Dictionary<int, string>();
				// Values are strings with six decimals, returned as they are; nothing here parses
				// or formats them.
				FrequencyHelper.frequencyLookupQAM[2] = "57.000000";
				FrequencyHelper.frequencyLookupQAM[3] = "63.000000";
				FrequencyHelper.frequencyLookupQAM[4] = "69.000000";
				// The step from channel 4 to 5 is 10 (69 to 79) rather than the usual 6; channel 6
				// then adds 6 again, giving 85.
				FrequencyHelper.frequencyLookupQAM[5] = "79.000000";
				FrequencyHelper.frequencyLookupQAM[6] = "85.000000";
				// Channel 7 jumps to 177, and 7 to 13 rise by 6 up to 213. The values between 85
				// and 177 are held by channels 95 to 99 and 14 to 22 further down.
				FrequencyHelper.frequencyLookupQAM[7] = "177.000000";
				FrequencyHelper.frequencyLookupQAM[8] = "183.000000";
				FrequencyHelper.frequencyLookupQAM[9] = "189.000000";
				FrequencyHelper.frequencyLookupQAM[10] = "195.000000";
				FrequencyHelper.frequencyLookupQAM[11] = "201.000000";
				FrequencyHelper.frequencyLookupQAM[12] = "207.000000";
				FrequencyHelper.frequencyLookupQAM[13] = "213.000000";
				// Channels 14 to 22 run from 123 to 171 in steps of 6 (123 + 8 × 6 = 171), so 171
				// + 6 = 177 continues exactly at channel 7.
				FrequencyHelper.frequencyLookupQAM[14] = "123.000000";
				FrequencyHelper.frequencyLookupQAM[15] = "129.000000";
				FrequencyHelper.frequencyLookupQAM[16] = "135.000000";
				FrequencyHelper.frequencyLookupQAM[17] = "141.000000";
				FrequencyHelper.frequencyLookupQAM[18] = "147.000000";
				FrequencyHelper.frequencyLookupQAM[19] = "153.000000";
				FrequencyHelper.frequencyLookupQAM[20] = "159.000000";
				FrequencyHelper.frequencyLookupQAM[21] = "165.000000";
				FrequencyHelper.frequencyLookupQAM[22] = "171.000000";
				// From channel 23 the values go on from 213 + 6 = 219 and rise by 6 per channel up
				// to channel 94: 219 + 71 × 6 = 645.
				FrequencyHelper.frequencyLookupQAM[23] = "219.000000";
				FrequencyHelper.frequencyLookupQAM[24] = "225.000000";
				FrequencyHelper.frequencyLookupQAM[25] = "231.000000";
				FrequencyHelper.frequencyLookupQAM[26] = "237.000000";
				FrequencyHelper.frequencyLookupQAM[27] = "243.000000";
				FrequencyHelper.frequencyLookupQAM[28] = "249.000000";
				FrequencyHelper.frequencyLookupQAM[29] = "255.000000";
				FrequencyHelper.frequencyLookupQAM[30] = "261.000000";
				FrequencyHelper.frequencyLookupQAM[31] = "267.000000";
				FrequencyHelper.frequencyLookupQAM[32] = "273.000000";
				FrequencyHelper.frequencyLookupQAM[33] = "279.000000";
				FrequencyHelper.frequencyLookupQAM[34] = "285.000000";
				FrequencyHelper.frequencyLookupQAM[35] = "291.000000";
				FrequencyHelper.frequencyLookupQAM[36] = "297.000000";
				FrequencyHelper.frequencyLookupQAM[37] = "303.000000";
				FrequencyHelper.frequencyLookupQAM[38] = "309.000000";
				FrequencyHelper.frequencyLookupQAM[39] = "315.000000";
				FrequencyHelper.frequencyLookupQAM[40] = "321.000000";
				FrequencyHelper.frequencyLookupQAM[41] = "327.000000";
				FrequencyHelper.frequencyLookupQAM[42] = "333.000000";
				FrequencyHelper.frequencyLookupQAM[43] = "339.000000";
				FrequencyHelper.frequencyLookupQAM[44] = "345.000000";
				FrequencyHelper.frequencyLookupQAM[45] = "351.000000";
				FrequencyHelper.frequencyLookupQAM[46] = "357.000000";
				FrequencyHelper.frequencyLookupQAM[47] = "363.000000";
				FrequencyHelper.frequencyLookupQAM[48] = "369.000000";
				FrequencyHelper.frequencyLookupQAM[49] = "375.000000";
				FrequencyHelper.frequencyLookupQAM[50] = "381.000000";
				FrequencyHelper.frequencyLookupQAM[51] = "387.000000";
				FrequencyHelper.frequencyLookupQAM[52] = "393.000000";
				FrequencyHelper.frequencyLookupQAM[53] = "399.000000";
				FrequencyHelper.frequencyLookupQAM[54] = "405.000000";
				FrequencyHelper.frequencyLookupQAM[55] = "411.000000";
				FrequencyHelper.frequencyLookupQAM[56] = "417.000000";
				FrequencyHelper.frequencyLookupQAM[57] = "423.000000";
				FrequencyHelper.frequencyLookupQAM[58] = "429.000000";
				FrequencyHelper.frequencyLookupQAM[59] = "435.000000";
				FrequencyHelper.frequencyLookupQAM[60] = "441.000000";
				FrequencyHelper.frequencyLookupQAM[61] = "447.000000";
				FrequencyHelper.frequencyLookupQAM[62] = "453.000000";
				FrequencyHelper.frequencyLookupQAM[63] = "459.000000";
				FrequencyHelper.frequencyLookupQAM[64] = "465.000000";
				FrequencyHelper.frequencyLookupQAM[65] = "471.000000";
				FrequencyHelper.frequencyLookupQAM[66] = "477.000000";
				FrequencyHelper.frequencyLookupQAM[67] = "483.000000";
				FrequencyHelper.frequencyLookupQAM[68] = "489.000000";
				FrequencyHelper.frequencyLookupQAM[69] = "495.000000";
				FrequencyHelper.frequencyLookupQAM[70] = "501.000000";
				FrequencyHelper.frequencyLookupQAM[71] = "507.000000";
				FrequencyHelper.frequencyLookupQAM[72] = "513.000000";
				FrequencyHelper.frequencyLookupQAM[73] = "519.000000";
				FrequencyHelper.frequencyLookupQAM[74] = "525.000000";
				FrequencyHelper.frequencyLookupQAM[75] = "531.000000";
				FrequencyHelper.frequencyLookupQAM[76] = "537.000000";
				FrequencyHelper.frequencyLookupQAM[77] = "543.000000";
				FrequencyHelper.frequencyLookupQAM[78] = "549.000000";
				FrequencyHelper.frequencyLookupQAM[79] = "555.000000";
				FrequencyHelper.frequencyLookupQAM[80] = "561.000000";
				FrequencyHelper.frequencyLookupQAM[81] = "567.000000";
				FrequencyHelper.frequencyLookupQAM[82] = "573.000000";
				FrequencyHelper.frequencyLookupQAM[83] = "579.000000";
				FrequencyHelper.frequencyLookupQAM[84] = "585.000000";
				FrequencyHelper.frequencyLookupQAM[85] = "591.000000";
				FrequencyHelper.frequencyLookupQAM[86] = "597.000000";
				FrequencyHelper.frequencyLookupQAM[87] = "603.000000";
				FrequencyHelper.frequencyLookupQAM[88] = "609.000000";
				FrequencyHelper.frequencyLookupQAM[89] = "615.000000";
				FrequencyHelper.frequencyLookupQAM[90] = "621.000000";
				FrequencyHelper.frequencyLookupQAM[91] = "627.000000";
				FrequencyHelper.frequencyLookupQAM[92] = "633.000000";
				FrequencyHelper.frequencyLookupQAM[93] = "639.000000";
				FrequencyHelper.frequencyLookupQAM[94] = "645.000000";
				// Channels 95 to 99 fill the values 93 to 117 (93 + 4 × 6 = 117), which sit just
				// below channel 14's 123.
				FrequencyHelper.frequencyLookupQAM[95] = "93.000000";
				FrequencyHelper.frequencyLookupQAM[96] = "99.000000";
				FrequencyHelper.frequencyLookupQAM[97] = "105.000000";
				FrequencyHelper.frequencyLookupQAM[98] = "111.000000";
				FrequencyHelper.frequencyLookupQAM[99] = "117.000000";
				// Channel 100 continues from 645 + 6 = 651, and each step adds 6 up to channel
				// 158: 651 + 58 × 6 = 999.
				FrequencyHelper.frequencyLookupQAM[100] = "651.000000";
				FrequencyHelper.frequencyLookupQAM[101] = "657.000000";
				FrequencyHelper.frequencyLookupQAM[102] = "663.000000";
				FrequencyHelper.frequencyLookupQAM[103] = "669.000000";
				FrequencyHelper.frequencyLookupQAM[104] = "675.000000";
				FrequencyHelper.frequencyLookupQAM[105] = "681.000000";
				FrequencyHelper.frequencyLookupQAM[106] = "687.000000";
				FrequencyHelper.frequencyLookupQAM[107] = "693.000000";
				FrequencyHelper.frequencyLookupQAM[108] = "699.000000";
				FrequencyHelper.frequencyLookupQAM[109] = "705.000000";
				FrequencyHelper.frequencyLookupQAM[110] = "711.000000";
				FrequencyHelper.frequencyLookupQAM[111] = "717.000000";
				FrequencyHelper.frequencyLookupQAM[112] = "723.000000";
				FrequencyHelper.frequencyLookupQAM[113] = "729.000000";
				FrequencyHelper.frequencyLookupQAM[114] = "735.000000";
				FrequencyHelper.frequencyLookupQAM[115] = "741.000000";
				FrequencyHelper.frequencyLookupQAM[116] = "747.000000";
				FrequencyHelper.frequencyLookupQAM[117] = "753.000000";
				FrequencyHelper.frequencyLookupQAM[118] = "759.000000";
				FrequencyHelper.frequencyLookupQAM[119] = "765.000000";
				FrequencyHelper.frequencyLookupQAM[120] = "771.000000";
				FrequencyHelper.frequencyLookupQAM[121] = "777.000000";
				FrequencyHelper.frequencyLookupQAM[122] = "783.000000";
				FrequencyHelper.frequencyLookupQAM[123] = "789.000000";
				FrequencyHelper.frequencyLookupQAM[124] = "795.000000";
				FrequencyHelper.frequencyLookupQAM[125] = "801.000000";
				FrequencyHelper.frequencyLookupQAM[126] = "807.000000";
				FrequencyHelper.frequencyLookupQAM[127] = "813.000000";
				FrequencyHelper.frequencyLookupQAM[128] = "819.000000";
				FrequencyHelper.frequencyLookupQAM[129] = "825.000000";
				FrequencyHelper.frequencyLookupQAM[130] = "831.000000";
				FrequencyHelper.frequencyLookupQAM[131] = "837.000000";
				FrequencyHelper.frequencyLookupQAM[132] = "843.000000";
				FrequencyHelper.frequencyLookupQAM[133] = "849.000000";
				FrequencyHelper.frequencyLookupQAM[134] = "855.000000";
				FrequencyHelper.frequencyLookupQAM[135] = "861.000000";
				FrequencyHelper.frequencyLookupQAM[136] = "867.000000";
				FrequencyHelper.frequencyLookupQAM[137] = "873.000000";
				FrequencyHelper.frequencyLookupQAM[138] = "879.000000";
				FrequencyHelper.frequencyLookupQAM[139] = "885.000000";
				FrequencyHelper.frequencyLookupQAM[140] = "891.000000";
				FrequencyHelper.frequencyLookupQAM[141] = "897.000000";
				FrequencyHelper.frequencyLookupQAM[142] = "903.000000";
				FrequencyHelper.frequencyLookupQAM[143] = "909.000000";
				FrequencyHelper.frequencyLookupQAM[144] = "915.000000";
				FrequencyHelper.frequencyLookupQAM[145] = "921.000000";
				FrequencyHelper.frequencyLookupQAM[146] = "927.000000";
				FrequencyHelper.frequencyLookupQAM[147] = "933.000000";
				FrequencyHelper.frequencyLookupQAM[148] = "939.000000";
				FrequencyHelper.frequencyLookupQAM[149] = "945.000000";
				FrequencyHelper.frequencyLookupQAM[150] = "951.000000";
				FrequencyHelper.frequencyLookupQAM[151] = "957.000000";
				FrequencyHelper.frequencyLookupQAM[152] = "963.000000";
				FrequencyHelper.frequencyLookupQAM[153] = "969.000000";
				FrequencyHelper.frequencyLookupQAM[154] = "975.000000";
				FrequencyHelper.frequencyLookupQAM[155] = "981.000000";
				FrequencyHelper.frequencyLookupQAM[156] = "987.000000";
				FrequencyHelper.frequencyLookupQAM[157] = "993.000000";
				// Sorted by value, the 157 QAM strings read 57, 63, 69, 79, 85, then every step of
				// 6 from 93 to 999 with no gap: 152 values plus the first 5.
				FrequencyHelper.frequencyLookupQAM[158] = "999.000000";
			}
			// ContainsKey plus the indexer look the key up twice; any key not listed falls through
			// to the default below.
			if (FrequencyHelper.frequencyLookupQAM.ContainsKey (physicalChannel)) {
				return FrequencyHelper.frequencyLookupQAM[physicalChannel];
			}
			// Same string as channel 2, so a caller cannot tell an unknown channel from channel 2
			// by the result alone.
			return "57.000000";
		}

		/// <summary>
		/// Same pattern as GetQAMFrequency, with its own table: the first call fills it, and any
		/// channel outside 2 to 83 returns the channel 2 string.
		/// </summary>
		public static string GetATSCFrequency (int physicalChannel)
		{
			// Built independently of the QAM table, so calling one method never fills the other.
			if (FrequencyHelper.frequencyLookupATSC == null) {
				FrequencyHelper.frequencyLookupATSC = new Dictionary<int, string>();
				// Channels 2 to 13 match the QAM table entry for entry: 57, 63, 69, 79, 85, then
				// 177 to 213.
				FrequencyHelper.frequencyLookupATSC[2] = "57.000000";
				FrequencyHelper.frequencyLookupATSC[3] = "63.000000";
				FrequencyHelper.frequencyLookupATSC[4] = "69.000000";
				FrequencyHelper.frequencyLookupATSC[5] = "79.000000";
				FrequencyHelper.frequencyLookupATSC[6] = "85.000000";
				FrequencyHelper.frequencyLookupATSC[7] = "177.000000";
				FrequencyHelper.frequencyLookupATSC[8] = "183.000000";
				FrequencyHelper.frequencyLookupATSC[9] = "189.000000";
				FrequencyHelper.frequencyLookupATSC[10] = "195.000000";
				FrequencyHelper.frequencyLookupATSC[11] = "201.000000";
				FrequencyHelper.frequencyLookupATSC[12] = "207.000000";
				FrequencyHelper.frequencyLookupATSC[13] = "213.000000";
				// From channel 14 the ATSC values start at 473 and rise by 6 per channel, unlike
				// QAM's 123 for the same key.
				FrequencyHelper.frequencyLookupATSC[14] = "473.000000";
				FrequencyHelper.frequencyLookupATSC[15] = "479.000000";
				FrequencyHelper.frequencyLookupATSC[16] = "485.000000";
				FrequencyHelper.frequencyLookupATSC[17] = "491.000000";
				FrequencyHelper.frequencyLookupATSC[18] = "497.000000";
				FrequencyHelper.frequencyLookupATSC[19] = "503.000000";
				FrequencyHelper.frequencyLookupATSC[20] = "509.000000";
				FrequencyHelper.frequencyLookupATSC[21] = "515.000000";
				FrequencyHelper.frequencyLookupATSC[22] = "521.000000";
				FrequencyHelper.frequencyLookupATSC[23] = "527.000000";
				FrequencyHelper.frequencyLookupATSC[24] = "533.000000";
				FrequencyHelper.frequencyLookupATSC[25] = "539.000000";
				FrequencyHelper.frequencyLookupATSC[26] = "545.000000";
				FrequencyHelper.frequencyLookupATSC[27] = "551.000000";
				FrequencyHelper.frequencyLookupATSC[28] = "557.000000";
				FrequencyHelper.frequencyLookupATSC[29] = "563.000000";
				FrequencyHelper.frequencyLookupATSC[30] = "569.000000";
				FrequencyHelper.frequencyLookupATSC[31] = "575.000000";
				FrequencyHelper.frequencyLookupATSC[32] = "581.000000";
				FrequencyHelper.frequencyLookupATSC[33] = "587.000000";
				FrequencyHelper.frequencyLookupATSC[34] = "593.000000";
				FrequencyHelper.frequencyLookupATSC[35] = "599.000000";
				FrequencyHelper.frequencyLookupATSC[36] = "605.000000";
				FrequencyHelper.frequencyLookupATSC[37] = "611.000000";
				FrequencyHelper.frequencyLookupATSC[38] = "617.000000";
				FrequencyHelper.frequencyLookupATSC[39] = "623.000000";
				FrequencyHelper.frequencyLookupATSC[40] = "629.000000";
				FrequencyHelper.frequencyLookupATSC[41] = "635.000000";
				FrequencyHelper.frequencyLookupATSC[42] = "641.000000";
				FrequencyHelper.frequencyLookupATSC[43] = "647.000000";
				FrequencyHelper.frequencyLookupATSC[44] = "653.000000";
				FrequencyHelper.frequencyLookupATSC[45] = "659.000000";
				FrequencyHelper.frequencyLookupATSC[46] = "665.000000";
				FrequencyHelper.frequencyLookupATSC[47] = "671.000000";
				FrequencyHelper.frequencyLookupATSC[48] = "677.000000";
				FrequencyHelper.frequencyLookupATSC[49] = "683.000000";
				FrequencyHelper.frequencyLookupATSC[50] = "689.000000";
				FrequencyHelper.frequencyLookupATSC[51] = "695.000000";
				FrequencyHelper.frequencyLookupATSC[52] = "701.000000";
				FrequencyHelper.frequencyLookupATSC[53] = "707.000000";
				FrequencyHelper.frequencyLookupATSC[54] = "713.000000";
				FrequencyHelper.frequencyLookupATSC[55] = "719.000000";
				FrequencyHelper.frequencyLookupATSC[56] = "725.000000";
				FrequencyHelper.frequencyLookupATSC[57] = "731.000000";
				FrequencyHelper.frequencyLookupATSC[58] = "737.000000";
				FrequencyHelper.frequencyLookupATSC[59] = "743.000000";
				FrequencyHelper.frequencyLookupATSC[60] = "749.000000";
				FrequencyHelper.frequencyLookupATSC[61] = "755.000000";
				FrequencyHelper.frequencyLookupATSC[62] = "761.000000";
				FrequencyHelper.frequencyLookupATSC[63] = "767.000000";
				FrequencyHelper.frequencyLookupATSC[64] = "773.000000";
				FrequencyHelper.frequencyLookupATSC[65] = "779.000000";
				FrequencyHelper.frequencyLookupATSC[66] = "785.000000";
				FrequencyHelper.frequencyLookupATSC[67] = "791.000000";
				FrequencyHelper.frequencyLookupATSC[68] = "797.000000";
				FrequencyHelper.frequencyLookupATSC[69] = "803.000000";
				FrequencyHelper.frequencyLookupATSC[70] = "809.000000";
				FrequencyHelper.frequencyLookupATSC[71] = "815.000000";
				FrequencyHelper.frequencyLookupATSC[72] = "821.000000";
				FrequencyHelper.frequencyLookupATSC[73] = "827.000000";
				FrequencyHelper.frequencyLookupATSC[74] = "833.000000";
				FrequencyHelper.frequencyLookupATSC[75] = "839.000000";
				FrequencyHelper.frequencyLookupATSC[76] = "845.000000";
				FrequencyHelper.frequencyLookupATSC[77] = "851.000000";
				FrequencyHelper.frequencyLookupATSC[78] = "857.000000";
				FrequencyHelper.frequencyLookupATSC[79] = "863.000000";
				FrequencyHelper.frequencyLookupATSC[80] = "869.000000";
				FrequencyHelper.frequencyLookupATSC[81] = "875.000000";
				FrequencyHelper.frequencyLookupATSC[82] = "881.000000";
				// The last entry: 473 + 69 × 6 = 887 for channel 83, so the ATSC table holds 82
				// keys in all.
				FrequencyHelper.frequencyLookupATSC[83] = "887.000000";
			}
			// Only keys 2 to 83 are found here; QAM-only channels such as 84 to 158 fall through
			// to the default.
			if (FrequencyHelper.frequencyLookupATSC.ContainsKey (physicalChannel)) {
				return FrequencyHelper.frequencyLookupATSC[physicalChannel];
			}
			// Same fallback as the QAM method: channel 2's string for any key that is not in the
			// table.
			return "57.000000";
		}
	}

}
