/*
 * Serves a fixed set of text values from one shared UTF-8 byte buffer. Each value is decoded the
 * first time it is asked for and kept after that. Every accessor passes a cache slot and a byte
 * range to one private helper, which decodes the range and stores the result in that slot. Later
 * calls find the slot filled and return the stored string without reading the bytes again.
 * Consecutive accessors take consecutive byte ranges, from offset 0 up to 4917, the buffer's
 * length, so the buffer size, the offsets and the cache size must be changed together.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace mr;

[StructLayout (LayoutKind.Auto, CharSet = CharSet.Auto)]
internal partial class alz {
	
	/// <summary>
	/// Shared byte buffer that all accessors read from. Its size of 4917 bytes matches the end of
	/// the last range: offset 4893 plus DV's 24 bytes. It is internal and static, so any code in
	/// the assembly can read or overwrite its contents. ReadString decodes whatever bytes it holds
	/// at the first call for a slot, and later changes to those bytes are not seen by slots already
	/// cached.
	/// </summary>
	internal static byte [] ggv = new byte [4917];

	/// <summary>
	/// Per-slot cache of decoded strings, 377 slots long (355 + 22); the accessors here use slots 0
	/// through 354. A null entry means the slot has not been decoded yet. Because the accessors
	/// test with ??, storing a non-null string is what marks a slot as done. Since the array is
	/// internal and static, a string written into a slot by other code is returned by that slot's
	/// accessor in place of decoding.
	/// </summary>
	internal static string [] ggw = new string [355 + 22];
	/// <summary>
	/// Decodes length bytes of ggv starting at offset as UTF-8, caches the result in ggw[index] and
	/// returns it. The index, offset and length all come from the calling accessor, and nothing
	/// here checks that the index belongs to the range. An accessor passing the wrong index would
	/// fill another slot and decode again on every call. A negative value, or an offset plus length
	/// past 4917, makes GetString throw ArgumentOutOfRangeException; the slot stays null and the
	/// next call tries again.
	/// </summary>
	private static string ReadString (int index, int offset, int length)
	{
		// length counts bytes, not characters. A 48-byte range gives 48 characters only if every
		// byte is a single-byte UTF-8 character, and fewer when multi-byte sequences appear.
		// Encoding.UTF8 replaces malformed sequences with U+FFFD instead of throwing. A zero
		// length gives an empty string rather than null.
		string value = Encoding.UTF8.GetString (ggv, offset, length);
		// Storing the string before returning it is what lets the next call take the cached path.
		// GetString does not return null, so even an empty result fills the slot. Two threads
		// making the first call to the same accessor can both reach this line and each decode its
		// own copy. The later write replaces the earlier one, and both callers get equal text as
		// long as ggv did not change in between.
		ggw [index] = value;
		// Returns the instance just cached, so the first caller and all later callers of this slot
		// share one string object.
		return value;
	}

	/// <summary>
	/// First-call trace: ggw[0] is null, so ?? evaluates ReadString(0, 0, 48). That decodes bytes 0
	/// to 47, stores the string in ggw[0] and returns it, and every later call returns ggw[0]
	/// directly. The slot in the ?? test and the first argument to ReadString must be the same
	/// number, here 0, or the cache never hits.
	/// </summary>
	public static string A () { return ggw [0] ?? ReadString (0, 0, 48); }
	/// <summary>
	/// A method separate from A, because C# names are case-sensitive. It uses slot 1 and starts at
	/// byte 48, exactly where A's 48-byte range (0 + 48) ends, and covers 106 bytes up to offset
	/// 153.
	/// </summary>
	public static string a () { return ggw [1] ?? ReadString (1, 48, 106); }
	/// <summary>
	/// Starts at 154, which is a's offset 48 plus its length 106, so the two ranges touch without
	/// overlapping.
	/// </summary>
	public static string B () { return ggw [2] ?? ReadString (2, 154, 56); }
	/// <summary>
	/// Only 3 bytes (210 to 212), so the decoded string has at most 3 characters; one three-byte
	/// UTF-8 sequence here would decode to a single character.
	/// </summary>
	public static string b () { return ggw [3] ?? ReadString (3, 210, 3); }
	public static string C () { return ggw [4] ?? ReadString (4, 213, 27); }
	/// <summary>
	/// 122 bytes, the longest range in the table, running from 240 to 361; D then begins at 362.
	/// </summary>
	public static string c () { return ggw [5] ?? ReadString (5, 240, 122); }
	/// <summary>
	/// Slot 6 with 17 bytes from 362; 362 + 17 = 379, which is where d starts.
	/// </summary>
	public static string D () { return ggw [6] ?? ReadString (6, 362, 17); }
	public static string d () { return ggw [7] ?? ReadString (7, 379, 20); }
	public static string E () { return ggw [8] ?? ReadString (8, 399, 14); }
	public static string e () { return ggw [9] ?? ReadString (9, 413, 13); }
	/// <summary>
	/// Slot numbers rise by one per accessor in declaration order, so F at slot 10 is the eleventh
	/// accessor. Its 6-byte range 426 to 431 follows e's 413 + 13 = 426.
	/// </summary>
	public static string F () { return ggw [10] ?? ReadString (10, 426, 6); }
	public static string f () { return ggw [11] ?? ReadString (11, 432, 5); }
	public static string G () { return ggw [12] ?? ReadString (12, 437, 12); }
	public static string g () { return ggw [13] ?? ReadString (13, 449, 11); }
	public static string H () { return ggw [14] ?? ReadString (14, 460, 7); }
	public static string h () { return ggw [15] ?? ReadString (15, 467, 10); }
	public static string I () { return ggw [16] ?? ReadString (16, 477, 12); }
	public static string i () { return ggw [17] ?? ReadString (17, 489, 12); }
	public static string J () { return ggw [18] ?? ReadString (18, 501, 9); }
	public static string j () { return ggw [19] ?? ReadString (19, 510, 9); }
	/// <summary>
	/// Accessors are independent of each other. Calling K before any other accessor decodes only
	/// its own 4 bytes, 519 to 522, and leaves all other slots null.
	/// </summary>
	public static string K () { return ggw [20] ?? ReadString (20, 519, 4); }
	public static string k () { return ggw [21] ?? ReadString (21, 523, 10); }
	public static string L () { return ggw [22] ?? ReadString (22, 533, 9); }
	public static string l () { return ggw [23] ?? ReadString (23, 542, 13); }
	/// <summary>
	/// 18 bytes from 555, ending at 572; m takes over at 573.
	/// </summary>
	public static string M () { return ggw [24] ?? ReadString (24, 555, 18); }
	public static string m () { return ggw [25] ?? ReadString (25, 573, 9); }
	public static string N () { return ggw [26] ?? ReadString (26, 582, 16); }
	public static string n () { return ggw [27] ?? ReadString (27, 598, 16); }
	public static string O () { return ggw [28] ?? ReadString (28, 614, 12); }
	public static string o () { return ggw [29] ?? ReadString (29, 626, 16); }
	public static string P () { return ggw [30] ?? ReadString (30, 642, 18); }
	public static string p () { return ggw [31] ?? ReadString (31, 660, 5); }
	public static string Q () { return ggw [32] ?? ReadString (32, 665, 7); }
	public static string q () { return ggw [33] ?? ReadString (33, 672, 17); }
	public static string R () { return ggw [34] ?? ReadString (34, 689, 7); }
	public static string r () { return ggw [35] ?? ReadString (35, 696, 12); }
	public static string S () { return ggw [36] ?? ReadString (36, 708, 7); }
	public static string s () { return ggw [37] ?? ReadString (37, 715, 12); }
	public static string T () { return ggw [38] ?? ReadString (38, 727, 8); }
	public static string t () { return ggw [39] ?? ReadString (39, 735, 9); }
	public static string U () { return ggw [40] ?? ReadString (40, 744, 6); }
	public static string u () { return ggw [41] ?? ReadString (41, 750, 10); }
	/// <summary>
	/// Slot 42, 11 bytes from 760; 760 + 11 = 771 is v's offset.
	/// </summary>
	public static string V () { return ggw [42] ?? ReadString (42, 760, 11); }
	public static string v () { return ggw [43] ?? ReadString (43, 771, 13); }
	public static string W () { return ggw [44] ?? ReadString (44, 784, 14); }
	public static string w () { return ggw [45] ?? ReadString (45, 798, 11); }
	public static string X () { return ggw [46] ?? ReadString (46, 809, 6); }
	public static string x () { return ggw [47] ?? ReadString (47, 815, 11); }
	public static string Y () { return ggw [48] ?? ReadString (48, 826, 13); }
	public static string y () { return ggw [49] ?? ReadString (49, 839, 16); }
	public static string Z () { return ggw [50] ?? ReadString (50, 855, 16); }
	public static string z () { return ggw [51] ?? ReadString (51, 871, 18); }
	/// <summary>
	/// After z at slot 51, the names continue with two-letter forms. aA takes slot 52 at offset
	/// 889, which is z's 871 plus its 18 bytes.
	/// </summary>
	public static string aA () { return ggw [52] ?? ReadString (52, 889, 16); }
	public static string aa () { return ggw [53] ?? ReadString (53, 905, 23); }
	public static string aB () { return ggw [54] ?? ReadString (54, 928, 12); }
	public static string ab () { return ggw [55] ?? ReadString (55, 940, 21); }
	/// <summary>
	/// A 4-byte range at 961; 961 + 4 = 965 is where ac begins.
	/// </summary>
	public static string aC () { return ggw [56] ?? ReadString (56, 961, 4); }
	public static string ac () { return ggw [57] ?? ReadString (57, 965, 7); }
	public static string aD () { return ggw [58] ?? ReadString (58, 972, 9); }
	public static string ad () { return ggw [59] ?? ReadString (59, 981, 9); }
	public static string aE () { return ggw [60] ?? ReadString (60, 990, 13); }
	public static string ae () { return ggw [61] ?? ReadString (61, 1003, 16); }
	/// <summary>
	/// 15 bytes from 1019; af then starts at 1034.
	/// </summary>
	public static string aF () { return ggw [62] ?? ReadString (62, 1019, 15); }
	public static string af () { return ggw [63] ?? ReadString (63, 1034, 16); }
	public static string aG () { return ggw [64] ?? ReadString (64, 1050, 19); }
	public static string ag () { return ggw [65] ?? ReadString (65, 1069, 18); }
	public static string aH () { return ggw [66] ?? ReadString (66, 1087, 12); }
	public static string ah () { return ggw [67] ?? ReadString (67, 1099, 9); }
	public static string aI () { return ggw [68] ?? ReadString (68, 1108, 9); }
	public static string ai () { return ggw [69] ?? ReadString (69, 1117, 16); }
	/// <summary>
	/// Slot 70 with 10 bytes at 1133; 1133 + 10 = 1143 for aj.
	/// </summary>
	public static string aJ () { return ggw [70] ?? ReadString (70, 1133, 10); }
	public static string aj () { return ggw [71] ?? ReadString (71, 1143, 6); }
	public static string aK () { return ggw [72] ?? ReadString (72, 1149, 4); }
	public static string ak () { return ggw [73] ?? ReadString (73, 1153, 9); }
	public static string aL () { return ggw [74] ?? ReadString (74, 1162, 12); }
	public static string al () { return ggw [75] ?? ReadString (75, 1174, 5); }
	public static string aM () { return ggw [76] ?? ReadString (76, 1179, 9); }
	public static string am () { return ggw [77] ?? ReadString (77, 1188, 11); }
	public static string aN () { return ggw [78] ?? ReadString (78, 1199, 6); }
	public static string an () { return ggw [79] ?? ReadString (79, 1205, 9); }
	/// <summary>
	/// Slot 80 at offset 1214, which is an's 1205 plus 9.
	/// </summary>
	public static string aO () { return ggw [80] ?? ReadString (80, 1214, 11); }
	public static string ao () { return ggw [81] ?? ReadString (81, 1225, 14); }
	public static string aP () { return ggw [82] ?? ReadString (82, 1239, 10); }
	public static string ap () { return ggw [83] ?? ReadString (83, 1249, 14); }
	public static string aQ () { return ggw [84] ?? ReadString (84, 1263, 12); }
	public static string aq () { return ggw [85] ?? ReadString (85, 1275, 5); }
	public static string aR () { return ggw [86] ?? ReadString (86, 1280, 8); }
	public static string ar () { return ggw [87] ?? ReadString (87, 1288, 19); }
	public static string aS () { return ggw [88] ?? ReadString (88, 1307, 13); }
	/// <summary>
	/// as is a C# keyword, so the @ prefix makes it a legal method name, and C# callers write
	/// alz.@as(). It uses slot 89 at offset 1320, which is aS's 1307 plus 13.
	/// </summary>
	public static string @as () { return ggw [89] ?? ReadString (89, 1320, 16); }
	public static string aT () { return ggw [90] ?? ReadString (90, 1336, 13); }
	public static string at () { return ggw [91] ?? ReadString (91, 1349, 12); }
	public static string aU () { return ggw [92] ?? ReadString (92, 1361, 10); }
	public static string au () { return ggw [93] ?? ReadString (93, 1371, 10); }
	public static string aV () { return ggw [94] ?? ReadString (94, 1381, 10); }
	public static string av () { return ggw [95] ?? ReadString (95, 1391, 13); }
	public static string aW () { return ggw [96] ?? ReadString (96, 1404, 16); }
	public static string aw () { return ggw [97] ?? ReadString (97, 1420, 16); }
	public static string aX () { return ggw [98] ?? ReadString (98, 1436, 19); }
	public static string ax () { return ggw [99] ?? ReadString (99, 1455, 16); }
	/// <summary>
	/// Slot 100 at offset 1471, which follows ax's 1455 + 16.
	/// </summary>
	public static string aY () { return ggw [100] ?? ReadString (100, 1471, 14); }
	public static string ay () { return ggw [101] ?? ReadString (101, 1485, 8); }
	public static string aZ () { return ggw [102] ?? ReadString (102, 1493, 14); }
	public static string az () { return ggw [103] ?? ReadString (103, 1507, 11); }
	/// <summary>
	/// BA starts the B-prefixed names at slot 104. Its offset 1518 is az's 1507 plus 11.
	/// </summary>
	public static string BA () { return ggw [104] ?? ReadString (104, 1518, 10); }
	public static string Ba () { return ggw [105] ?? ReadString (105, 1528, 14); }
	public static string BB () { return ggw [106] ?? ReadString (106, 1542, 16); }
	public static string Bb () { return ggw [107] ?? ReadString (107, 1558, 10); }
	public static string BC () { return ggw [108] ?? ReadString (108, 1568, 11); }
	public static string Bc () { return ggw [109] ?? ReadString (109, 1579, 10); }
	public static string BD () { return ggw [110] ?? ReadString (110, 1589, 13); }
	public static string Bd () { return ggw [111] ?? ReadString (111, 1602, 6); }
	public static string BE () { return ggw [112] ?? ReadString (112, 1608, 12); }
	public static string Be () { return ggw [113] ?? ReadString (113, 1620, 12); }
	public static string BF () { return ggw [114] ?? ReadString (114, 1632, 10); }
	public static string Bf () { return ggw [115] ?? ReadString (115, 1642, 11); }
	/// <summary>
	/// BG, Bg and BH each span 24 bytes and lie back to back: 1653 + 24 = 1677 and 1677 + 24 =
	/// 1701.
	/// </summary>
	public static string BG () { return ggw [116] ?? ReadString (116, 1653, 24); }
	public static string Bg () { return ggw [117] ?? ReadString (117, 1677, 24); }
	public static string BH () { return ggw [118] ?? ReadString (118, 1701, 24); }
	public static string Bh () { return ggw [119] ?? ReadString (119, 1725, 15); }
	/// <summary>
	/// 22 bytes from 1740 to 1761; Bi follows at 1762.
	/// </summary>
	public static string BI () { return ggw [120] ?? ReadString (120, 1740, 22); }
	public static string Bi () { return ggw [121] ?? ReadString (121, 1762, 23); }
	public static string BJ () { return ggw [122] ?? ReadString (122, 1785, 23); }
	public static string Bj () { return ggw [123] ?? ReadString (123, 1808, 12); }
	public static string BK () { return ggw [124] ?? ReadString (124, 1820, 15); }
	public static string Bk () { return ggw [125] ?? ReadString (125, 1835, 10); }
	/// <summary>
	/// 22 bytes from 1845 to 1866, with Bl at 1845 + 22 = 1867.
	/// </summary>
	public static string BL () { return ggw [126] ?? ReadString (126, 1845, 22); }
	public static string Bl () { return ggw [127] ?? ReadString (127, 1867, 10); }
	public static string BM () { return ggw [128] ?? ReadString (128, 1877, 14); }
	public static string Bm () { return ggw [129] ?? ReadString (129, 1891, 12); }
	public static string BN () { return ggw [130] ?? ReadString (130, 1903, 13); }
	public static string Bn () { return ggw [131] ?? ReadString (131, 1916, 13); }
	public static string BO () { return ggw [132] ?? ReadString (132, 1929, 10); }
	public static string Bo () { return ggw [133] ?? ReadString (133, 1939, 11); }
	public static string BP () { return ggw [134] ?? ReadString (134, 1950, 16); }
	public static string Bp () { return ggw [135] ?? ReadString (135, 1966, 17); }
	public static string BQ () { return ggw [136] ?? ReadString (136, 1983, 10); }
	public static string Bq () { return ggw [137] ?? ReadString (137, 1993, 20); }
	public static string BR () { return ggw [138] ?? ReadString (138, 2013, 23); }
	public static string Br () { return ggw [139] ?? ReadString (139, 2036, 22); }
	/// <summary>
	/// Slot 140, 16 bytes from 2058; 2058 + 16 = 2074 for Bs.
	/// </summary>
	public static string BS () { return ggw [140] ?? ReadString (140, 2058, 16); }
	public static string Bs () { return ggw [141] ?? ReadString (141, 2074, 8); }
	public static string BT () { return ggw [142] ?? ReadString (142, 2082, 12); }
	public static string Bt () { return ggw [143] ?? ReadString (143, 2094, 14); }
	public static string BU () { return ggw [144] ?? ReadString (144, 2108, 13); }
	public static string Bu () { return ggw [145] ?? ReadString (145, 2121, 11); }
	public static string BV () { return ggw [146] ?? ReadString (146, 2132, 10); }
	public static string Bv () { return ggw [147] ?? ReadString (147, 2142, 14); }
	public static string BW () { return ggw [148] ?? ReadString (148, 2156, 15); }
	public static string Bw () { return ggw [149] ?? ReadString (149, 2171, 16); }
	public static string BX () { return ggw [150] ?? ReadString (150, 2187, 15); }
	public static string Bx () { return ggw [151] ?? ReadString (151, 2202, 16); }
	public static string BY () { return ggw [152] ?? ReadString (152, 2218, 17); }
	public static string By () { return ggw [153] ?? ReadString (153, 2235, 10); }
	public static string BZ () { return ggw [154] ?? ReadString (154, 2245, 15); }
	public static string Bz () { return ggw [155] ?? ReadString (155, 2260, 16); }
	/// <summary>
	/// bA starts the lowercase-b names at slot 156. Its offset 2276 is Bz's 2260 plus 16.
	/// </summary>
	public static string bA () { return ggw [156] ?? ReadString (156, 2276, 17); }
	public static string ba () { return ggw [157] ?? ReadString (157, 2293, 16); }
	public static string bB () { return ggw [158] ?? ReadString (158, 2309, 11); }
	public static string bb () { return ggw [159] ?? ReadString (159, 2320, 11); }
	public static string bC () { return ggw [160] ?? ReadString (160, 2331, 11); }
	public static string bc () { return ggw [161] ?? ReadString (161, 2342, 10); }
	public static string bD () { return ggw [162] ?? ReadString (162, 2352, 14); }
	public static string bd () { return ggw [163] ?? ReadString (163, 2366, 14); }
	public static string bE () { return ggw [164] ?? ReadString (164, 2380, 19); }
	public static string be () { return ggw [165] ?? ReadString (165, 2399, 14); }
	public static string bF () { return ggw [166] ?? ReadString (166, 2413, 18); }
	public static string bf () { return ggw [167] ?? ReadString (167, 2431, 19); }
	public static string bG () { return ggw [168] ?? ReadString (168, 2450, 17); }
	public static string bg () { return ggw [169] ?? ReadString (169, 2467, 17); }
	public static string bH () { return ggw [170] ?? ReadString (170, 2484, 14); }
	public static string bh () { return ggw [171] ?? ReadString (171, 2498, 12); }
	public static string bI () { return ggw [172] ?? ReadString (172, 2510, 11); }
	public static string bi () { return ggw [173] ?? ReadString (173, 2521, 14); }
	/// <summary>
	/// A 4-byte range 2535 to 2538; bj starts at 2539.
	/// </summary>
	public static string bJ () { return ggw [174] ?? ReadString (174, 2535, 4); }
	public static string bj () { return ggw [175] ?? ReadString (175, 2539, 5); }
	public static string bK () { return ggw [176] ?? ReadString (176, 2544, 8); }
	public static string bk () { return ggw [177] ?? ReadString (177, 2552, 10); }
	public static string bL () { return ggw [178] ?? ReadString (178, 2562, 10); }
	public static string bl () { return ggw [179] ?? ReadString (179, 2572, 12); }
	/// <summary>
	/// Slot 180, 13 bytes at 2584; bm follows at 2597.
	/// </summary>
	public static string bM () { return ggw [180] ?? ReadString (180, 2584, 13); }
	public static string bm () { return ggw [181] ?? ReadString (181, 2597, 13); }
	public static string bN () { return ggw [182] ?? ReadString (182, 2610, 14); }
	public static string bn () { return ggw [183] ?? ReadString (183, 2624, 12); }
	public static string bO () { return ggw [184] ?? ReadString (184, 2636, 13); }
	public static string bo () { return ggw [185] ?? ReadString (185, 2649, 13); }
	public static string bP () { return ggw [186] ?? ReadString (186, 2662, 13); }
	public static string bp () { return ggw [187] ?? ReadString (187, 2675, 11); }
	public static string bQ () { return ggw [188] ?? ReadString (188, 2686, 14); }
	public static string bq () { return ggw [189] ?? ReadString (189, 2700, 16); }
	public static string bR () { return ggw [190] ?? ReadString (190, 2716, 5); }
	public static string br () { return ggw [191] ?? ReadString (191, 2721, 9); }
	public static string bS () { return ggw [192] ?? ReadString (192, 2730, 10); }
	public static string bs () { return ggw [193] ?? ReadString (193, 2740, 14); }
	public static string bT () { return ggw [194] ?? ReadString (194, 2754, 13); }
	public static string bt () { return ggw [195] ?? ReadString (195, 2767, 12); }
	public static string bU () { return ggw [196] ?? ReadString (196, 2779, 12); }
	public static string bu () { return ggw [197] ?? ReadString (197, 2791, 21); }
	public static string bV () { return ggw [198] ?? ReadString (198, 2812, 11); }
	public static string bv () { return ggw [199] ?? ReadString (199, 2823, 10); }
	public static string bW () { return ggw [200] ?? ReadString (200, 2833, 16); }
	public static string bw () { return ggw [201] ?? ReadString (201, 2849, 15); }
	public static string bX () { return ggw [202] ?? ReadString (202, 2864, 15); }
	public static string bx () { return ggw [203] ?? ReadString (203, 2879, 11); }
	public static string bY () { return ggw [204] ?? ReadString (204, 2890, 13); }
	public static string by () { return ggw [205] ?? ReadString (205, 2903, 13); }
	public static string bZ () { return ggw [206] ?? ReadString (206, 2916, 12); }
	public static string bz () { return ggw [207] ?? ReadString (207, 2928, 15); }
	/// <summary>
	/// CA takes slot 208 at offset 2943, which is bz's 2928 plus 15.
	/// </summary>
	public static string CA () { return ggw [208] ?? ReadString (208, 2943, 13); }
	public static string Ca () { return ggw [209] ?? ReadString (209, 2956, 17); }
	public static string CB () { return ggw [210] ?? ReadString (210, 2973, 11); }
	public static string Cb () { return ggw [211] ?? ReadString (211, 2984, 8); }
	public static string CC () { return ggw [212] ?? ReadString (212, 2992, 13); }
	public static string Cc () { return ggw [213] ?? ReadString (213, 3005, 9); }
	public static string CD () { return ggw [214] ?? ReadString (214, 3014, 9); }
	public static string Cd () { return ggw [215] ?? ReadString (215, 3023, 9); }
	public static string CE () { return ggw [216] ?? ReadString (216, 3032, 8); }
	public static string Ce () { return ggw [217] ?? ReadString (217, 3040, 11); }
	public static string CF () { return ggw [218] ?? ReadString (218, 3051, 10); }
	public static string Cf () { return ggw [219] ?? ReadString (219, 3061, 7); }
	public static string CG () { return ggw [220] ?? ReadString (220, 3068, 9); }
	public static string Cg () { return ggw [221] ?? ReadString (221, 3077, 9); }
	public static string CH () { return ggw [222] ?? ReadString (222, 3086, 10); }
	public static string Ch () { return ggw [223] ?? ReadString (223, 3096, 8); }
	public static string CI () { return ggw [224] ?? ReadString (224, 3104, 7); }
	public static string Ci () { return ggw [225] ?? ReadString (225, 3111, 10); }
	public static string CJ () { return ggw [226] ?? ReadString (226, 3121, 6); }
	public static string Cj () { return ggw [227] ?? ReadString (227, 3127, 11); }
	public static string CK () { return ggw [228] ?? ReadString (228, 3138, 20); }
	public static string Ck () { return ggw [229] ?? ReadString (229, 3158, 18); }
	/// <summary>
	/// 14 bytes from 3176; 3176 + 14 = 3190 for Cl.
	/// </summary>
	public static string CL () { return ggw [230] ?? ReadString (230, 3176, 14); }
	public static string Cl () { return ggw [231] ?? ReadString (231, 3190, 7); }
	public static string CM () { return ggw [232] ?? ReadString (232, 3197, 10); }
	public static string Cm () { return ggw [233] ?? ReadString (233, 3207, 8); }
	public static string CN () { return ggw [234] ?? ReadString (234, 3215, 19); }
	public static string Cn () { return ggw [235] ?? ReadString (235, 3234, 11); }
	public static string CO () { return ggw [236] ?? ReadString (236, 3245, 22); }
	public static string Co () { return ggw [237] ?? ReadString (237, 3267, 19); }
	public static string CP () { return ggw [238] ?? ReadString (238, 3286, 20); }
	public static string Cp () { return ggw [239] ?? ReadString (239, 3306, 8); }
	public static string CQ () { return ggw [240] ?? ReadString (240, 3314, 15); }
	public static string Cq () { return ggw [241] ?? ReadString (241, 3329, 14); }
	public static string CR () { return ggw [242] ?? ReadString (242, 3343, 12); }
	public static string Cr () { return ggw [243] ?? ReadString (243, 3355, 11); }
	public static string CS () { return ggw [244] ?? ReadString (244, 3366, 13); }
	public static string Cs () { return ggw [245] ?? ReadString (245, 3379, 14); }
	public static string CT () { return ggw [246] ?? ReadString (246, 3393, 8); }
	public static string Ct () { return ggw [247] ?? ReadString (247, 3401, 18); }
	public static string CU () { return ggw [248] ?? ReadString (248, 3419, 7); }
	public static string Cu () { return ggw [249] ?? ReadString (249, 3426, 9); }
	public static string CV () { return ggw [250] ?? ReadString (250, 3435, 9); }
	public static string Cv () { return ggw [251] ?? ReadString (251, 3444, 10); }
	public static string CW () { return ggw [252] ?? ReadString (252, 3454, 13); }
	public static string Cw () { return ggw [253] ?? ReadString (253, 3467, 11); }
	public static string CX () { return ggw [254] ?? ReadString (254, 3478, 18); }
	public static string Cx () { return ggw [255] ?? ReadString (255, 3496, 14); }
	public static string CY () { return ggw [256] ?? ReadString (256, 3510, 12); }
	public static string Cy () { return ggw [257] ?? ReadString (257, 3522, 16); }
	public static string CZ () { return ggw [258] ?? ReadString (258, 3538, 15); }
	public static string Cz () { return ggw [259] ?? ReadString (259, 3553, 12); }
	/// <summary>
	/// cA takes slot 260 at offset 3565, which is Cz's 3553 plus 12.
	/// </summary>
	public static string cA () { return ggw [260] ?? ReadString (260, 3565, 9); }
	public static string ca () { return ggw [261] ?? ReadString (261, 3574, 13); }
	public static string cB () { return ggw [262] ?? ReadString (262, 3587, 15); }
	public static string cb () { return ggw [263] ?? ReadString (263, 3602, 11); }
	public static string cC () { return ggw [264] ?? ReadString (264, 3613, 22); }
	public static string cc () { return ggw [265] ?? ReadString (265, 3635, 22); }
	public static string cD () { return ggw [266] ?? ReadString (266, 3657, 17); }
	public static string cd () { return ggw [267] ?? ReadString (267, 3674, 13); }
	public static string cE () { return ggw [268] ?? ReadString (268, 3687, 15); }
	public static string ce () { return ggw [269] ?? ReadString (269, 3702, 19); }
	/// <summary>
	/// 18 bytes from 3721 to 3738, with cf at 3739.
	/// </summary>
	public static string cF () { return ggw [270] ?? ReadString (270, 3721, 18); }
	public static string cf () { return ggw [271] ?? ReadString (271, 3739, 13); }
	public static string cG () { return ggw [272] ?? ReadString (272, 3752, 14); }
	public static string cg () { return ggw [273] ?? ReadString (273, 3766, 18); }
	public static string cH () { return ggw [274] ?? ReadString (274, 3784, 15); }
	public static string ch () { return ggw [275] ?? ReadString (275, 3799, 23); }
	public static string cI () { return ggw [276] ?? ReadString (276, 3822, 18); }
	public static string ci () { return ggw [277] ?? ReadString (277, 3840, 20); }
	public static string cJ () { return ggw [278] ?? ReadString (278, 3860, 17); }
	public static string cj () { return ggw [279] ?? ReadString (279, 3877, 7); }
	public static string cK () { return ggw [280] ?? ReadString (280, 3884, 11); }
	public static string ck () { return ggw [281] ?? ReadString (281, 3895, 8); }
	public static string cL () { return ggw [282] ?? ReadString (282, 3903, 8); }
	public static string cl () { return ggw [283] ?? ReadString (283, 3911, 15); }
	public static string cM () { return ggw [284] ?? ReadString (284, 3926, 16); }
	public static string cm () { return ggw [285] ?? ReadString (285, 3942, 10); }
	public static string cN () { return ggw [286] ?? ReadString (286, 3952, 17); }
	public static string cn () { return ggw [287] ?? ReadString (287, 3969, 18); }
	public static string cO () { return ggw [288] ?? ReadString (288, 3987, 20); }
	/// <summary>
	/// 25 bytes from 4007 to 4031; cP picks up at 4032.
	/// </summary>
	public static string co () { return ggw [289] ?? ReadString (289, 4007, 25); }
	public static string cP () { return ggw [290] ?? ReadString (290, 4032, 21); }
	public static string cp () { return ggw [291] ?? ReadString (291, 4053, 16); }
	public static string cQ () { return ggw [292] ?? ReadString (292, 4069, 14); }
	public static string cq () { return ggw [293] ?? ReadString (293, 4083, 15); }
	public static string cR () { return ggw [294] ?? ReadString (294, 4098, 14); }
	public static string cr () { return ggw [295] ?? ReadString (295, 4112, 14); }
	public static string cS () { return ggw [296] ?? ReadString (296, 4126, 14); }
	public static string cs () { return ggw [297] ?? ReadString (297, 4140, 12); }
	public static string cT () { return ggw [298] ?? ReadString (298, 4152, 6); }
	public static string ct () { return ggw [299] ?? ReadString (299, 4158, 6); }
	/// <summary>
	/// Slot 300, 15 bytes at 4164; 4164 + 15 = 4179 for cu.
	/// </summary>
	public static string cU () { return ggw [300] ?? ReadString (300, 4164, 15); }
	public static string cu () { return ggw [301] ?? ReadString (301, 4179, 10); }
	public static string cV () { return ggw [302] ?? ReadString (302, 4189, 23); }
	public static string cv () { return ggw [303] ?? ReadString (303, 4212, 19); }
	public static string cW () { return ggw [304] ?? ReadString (304, 4231, 16); }
	public static string cw () { return ggw [305] ?? ReadString (305, 4247, 19); }
	public static string cX () { return ggw [306] ?? ReadString (306, 4266, 13); }
	public static string cx () { return ggw [307] ?? ReadString (307, 4279, 11); }
	public static string cY () { return ggw [308] ?? ReadString (308, 4290, 15); }
	public static string cy () { return ggw [309] ?? ReadString (309, 4305, 8); }
	public static string cZ () { return ggw [310] ?? ReadString (310, 4313, 10); }
	public static string cz () { return ggw [311] ?? ReadString (311, 4323, 10); }
	/// <summary>
	/// DA takes slot 312 at offset 4333, which is cz's 4323 plus 10.
	/// </summary>
	public static string DA () { return ggw [312] ?? ReadString (312, 4333, 18); }
	public static string Da () { return ggw [313] ?? ReadString (313, 4351, 8); }
	public static string DB () { return ggw [314] ?? ReadString (314, 4359, 15); }
	public static string Db () { return ggw [315] ?? ReadString (315, 4374, 14); }
	public static string DC () { return ggw [316] ?? ReadString (316, 4388, 12); }
	public static string Dc () { return ggw [317] ?? ReadString (317, 4400, 11); }
	public static string DD () { return ggw [318] ?? ReadString (318, 4411, 13); }
	public static string Dd () { return ggw [319] ?? ReadString (319, 4424, 14); }
	/// <summary>
	/// A 4-byte range at 4438; De starts at 4442.
	/// </summary>
	public static string DE () { return ggw [320] ?? ReadString (320, 4438, 4); }
	public static string De () { return ggw [321] ?? ReadString (321, 4442, 10); }
	public static string DF () { return ggw [322] ?? ReadString (322, 4452, 14); }
	public static string Df () { return ggw [323] ?? ReadString (323, 4466, 11); }
	public static string DG () { return ggw [324] ?? ReadString (324, 4477, 13); }
	public static string Dg () { return ggw [325] ?? ReadString (325, 4490, 9); }
	public static string DH () { return ggw [326] ?? ReadString (326, 4499, 8); }
	public static string Dh () { return ggw [327] ?? ReadString (327, 4507, 14); }
	public static string DI () { return ggw [328] ?? ReadString (328, 4521, 11); }
	public static string Di () { return ggw [329] ?? ReadString (329, 4532, 13); }
	/// <summary>
	/// 14 bytes from 4545; Dj follows at 4559.
	/// </summary>
	public static string DJ () { return ggw [330] ?? ReadString (330, 4545, 14); }
	public static string Dj () { return ggw [331] ?? ReadString (331, 4559, 13); }
	public static string DK () { return ggw [332] ?? ReadString (332, 4572, 12); }
	public static string Dk () { return ggw [333] ?? ReadString (333, 4584, 12); }
	public static string DL () { return ggw [334] ?? ReadString (334, 4596, 12); }
	public static string Dl () { return ggw [335] ?? ReadString (335, 4608, 10); }
	public static string DM () { return ggw [336] ?? ReadString (336, 4618, 11); }
	public static string Dm () { return ggw [337] ?? ReadString (337, 4629, 17); }
	public static string DN () { return ggw [338] ?? ReadString (338, 4646, 15); }
	public static string Dn () { return ggw [339] ?? ReadString (339, 4661, 17); }
	public static string DO () { return ggw [340] ?? ReadString (340, 4678, 13); }
	public static string Do () { return ggw [341] ?? ReadString (341, 4691, 16); }
	public static string DP () { return ggw [342] ?? ReadString (342, 4707, 10); }
	public static string Dp () { return ggw [343] ?? ReadString (343, 4717, 14); }
	public static string DQ () { return ggw [344] ?? ReadString (344, 4731, 15); }
	public static string Dq () { return ggw [345] ?? ReadString (345, 4746, 16); }
	public static string DR () { return ggw [346] ?? ReadString (346, 4762, 15); }
	public static string Dr () { return ggw [347] ?? ReadString (347, 4777, 14); }
	public static string DS () { return ggw [348] ?? ReadString (348, 4791, 17); }
	/// <summary>
	/// 21 bytes from 4808 to 4828; DT starts at 4829.
	/// </summary>
	public static string Ds () { return ggw [349] ?? ReadString (349, 4808, 21); }
	public static string DT () { return ggw [350] ?? ReadString (350, 4829, 14); }
	public static string Dt () { return ggw [351] ?? ReadString (351, 4843, 19); }
	public static string DU () { return ggw [352] ?? ReadString (352, 4862, 17); }
	public static string Du () { return ggw [353] ?? ReadString (353, 4879, 14); }
	/// <summary>
	/// Last accessor: slot 354, range 4893 to 4916. Since 4893 + 24 = 4917 equals ggv's length, the
	/// ranges end exactly at the end of the buffer. An accessor added after it would need ggv to
	/// grow, a free ggw slot, and an offset of 4917.
	/// </summary>
	public static string DV () { return ggw [354] ?? ReadString (354, 4893, 24); }
}
