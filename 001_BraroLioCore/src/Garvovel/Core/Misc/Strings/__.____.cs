/*
 * Holds a fixed table of text that is kept as transformed bytes and turned back into strings on
 * demand. The static constructor rewrites the whole byte array in place once, before anything else
 * in the class can run. Each numbered accessor then returns its cached string, or calls Decode
 * with its own slot number, byte offset and byte length. Decode reads that UTF-8 slice and fills
 * the cache slot, so in single-threaded use each slice is converted at most once. The accessors'
 * slices lie end to end in the array, so changing one length shifts every later offset.
 */
using System.Runtime.InteropServices;
using System.Text;
namespace Garvovel.Core.Misc.Strings {
	/// <summary>
	/// All members are static. The layout and charset attributes apply to instance fields and
	/// string marshalling, and the class declares neither.
	/// </summary>
	[StructLayout (LayoutKind.Auto, CharSet = CharSet.Auto)]
	internal class StringTable {
		/// <summary>
		/// Holds the stored bytes until the static constructor rewrites them in place; from then on
		/// it holds the UTF-8 bytes that Decode slices. It is internal, static and not readonly, so
		/// any code in the assembly that reads it after type initialization sees the rewritten
		/// form.
		/// </summary>
		internal static byte[] data = [
			209, 208, 136, 253, 207, 200, 140, 144, 130, 216, 144, 220, 138, 135, 237, 203, 222, 222, 192, 153, 131, 159, 199, 140, 207, 147, 205, 204, 205, 204, 148, 211, 227, 231, 237, 231, 239, 226, 233, 173, 191, 163, 251, 177, 251, 171, 164, 236, 254, 242, 247, 244, 190, 162, 188, 230, 163, 238, 188, 177, 229, 244, 245, 249, 143, 203, 213, 201, 149, 221, 145, 193, 194, 144, 137, 155, 131, 199, 217, 197, 129, 200, 133, 217, 131, 130, 135, 134, 210, 154, 157, 144, 145, 146, 135, 213, 247, 235, 179, 249, 179, 227, 236, 164, 172, 165, 175, 225, 251, 231, 191, 244, 167, 251, 165, 164, 165, 164, 252, 188, 167, 167, 184, 190, 164, 247, 233, 245, 81, 27, 85, 5, 14, 89, 73, 95, 81, 74, 79, 79, 6, 26, 4, 94, 11, 70, 24, 68, 67, 97, 20, 219, 174, 159, 214, 157, 151, 209, 175, 129, 236, 157, 184, 117, 232, 148, 184, 235, 148, 179, 229, 135, 131, 226, 170, 188, 102, 253, 131, 173, 248, 137, 172, 245, 189, 167, 246, 137, 152, 62, 72, 102, 64, 48, 135, 213, 244, 85, 49, 49, 17, 73, 60, 18,
			77, 79, 91, 88, 38, 31, 3, 72, 82, 77, 1, 85, 77, 73, 44, 95, 42, 4, 95, 9, 169, 203, 201, 96, 103, 17, 100, 114, 120, 31, 36, 58, 119, 107, 118, 56, 114, 100, 98, 5, 112, 3, 47, 118, 46, 176, 208, 208, 42, 11, 125, 9, 217, 129, 129, 213, 245, 77, 44, 15, 254, 142, 252, 139, 251, 251, 215, 143, 147, 147, 135, 208, 151, 151, 131, 129, 147, 232, 241, 156, 236, 214, 153, 207, 186, 166, 177, 212, 167, 167, 215, 204, 175, 217, 225, 172, 252, 218, 190, 222, 198, 199, 183, 196, 197, 193, 192, 239, 206, 253, 178, 182, 170, 169, 232, 170, 192, 182, 195, 192, 198, 208, 208, 204, 185, 191, 188, 206, 187, 206, 184, 185, 166, 167, 163, 167, 162, 163, 160, 143, 174, 157, 223, 203, 220, 200, 214, 201, 244, 183, 149, 226, 149, 147, 144, 226, 159, 152, 158, 157, 180, 155, 170, 231, 253, 231, 230, 165, 225, 245, 129, 246, 250, 236, 185, 248, 254, 232, 232, 244, 113, 106, 5, 115, 79, 2,
			86, 29, 15, 26, 14, 126, 11, 122, 13, 10, 18, 4, 2, 108, 77, 90, 78, 78, 78, 91, 95, 92, 83, 30, 27, 110, 84, 87, 123, 85, 124, 83, 98, 47, 37, 63, 62, 125, 60, 45, 59, 88, 49, 51, 39, 112, 55, 55, 121, 111, 96, 124, 98, 77, 101, 60, 87, 70, 54, 15, 19, 93, 19, 19, 45, 30, 17, 6, 20, 18, 61, 72, 56, 57, 39, 7, 45, 23, 23, 11, 5, 56, 28, 20, 25, 31, 19, 11, 33, 27, 35, 63, 49, 12, 42, 38, 56, 34, 48, 63, 28, 35, 19, 21, 20, 25, 56, 39, 4, 59, 22, 27, 14, 13, 14, 49, 44, 13, 52, 2, 58, 60, 222, 210, 244, 203, 135, 135, 147, 196, 139, 139, 143, 230, 199, 202, 193, 138, 198, 247, 215, 222, 229, 254, 145, 231, 211, 158, 202, 129, 155, 142, 235, 232, 161, 177, 244, 204, 246, 230, 248, 206, 237, 231, 229, 188, 218, 227, 175, 249, 198, 181, 237, 233, 236, 240, 246, 248, 241, 231, 236, 205, 244, 194, 250, 231, 143, 138, 132, 181, 140, 147, 176, 143, 183, 166, 187, 213, 211, 186, 184, 135, 211, 165, 163, 212, 195, 160, 214, 131, 209, 174, 139, 194, 218, 138, 208, 221, 245, 162, 225, 225, 171, 189, 190, 162, 176, 159, 179, 234, 133, 148,
			152, 161, 161, 239, 165, 165, 155, 167, 191, 184, 162, 167, 185, 190, 184, 171, 145, 167, 88, 68, 90, 19, 82, 105, 77, 89, 67, 79, 26, 93, 103, 84, 87, 64, 72, 79, 81, 86, 80, 31, 90, 92, 91, 95, 85, 85, 74, 100, 92, 84, 110, 110, 122, 41, 107, 125, 126, 98, 112, 127, 69, 121, 111, 115, 71, 106, 126, 126, 37, 101, 78, 126, 127, 118, 115, 116, 121, 127, 113, 69, 113, 102, 31, 7, 28, 26, 84, 19, 32, 2, 5, 56, 33, 76, 60, 6, 73, 31, 74, 86, 65, 38, 35, 84, 70, 33, 1, 89, 88, 52, 4, 5, 27, 7, 54, 13, 41, 61, 47, 35, 101, 49, 4, 34, 41, 45, 35, 35, 100, 49, 53, 39, 59, 54, 43, 51, 56, 125, 60, 60, 36, 113, 52, 50, 116, 51, 197, 222, 198, 205, 210, 203, 195, 200, 209, 131, 206, 206, 210, 135, 193, 221, 211, 200, 204, 197, 252, 202, 213, 209, 214, 245, 209, 216, 218, 210, 208, 240, 242, 232, 237, 249, 250, 230, 227, 227, 254, 238, 233, 242, 245, 238, 234, 226,
			179, 197, 176, 166, 164, 195, 199, 193, 246, 232, 164, 236, 202, 185, 200, 241, 145, 217, 149, 181, 192, 179, 136, 150, 208, 158, 187, 204, 178, 199, 185, 185, 158, 128, 202, 132, 196, 163, 152, 134, 192, 142, 202, 173, 146, 140, 198, 136, 226, 244, 242, 243, 146, 171, 231, 228, 253, 159, 157, 233, 249, 253, 152, 158, 134, 168, 242, 133, 186, 244, 128, 128, 251, 236, 140, 162, 252, 171, 136, 142, 118, 79, 83, 27, 83, 21, 112, 73, 89, 17, 93, 27, 122, 67, 95, 23, 71, 19, 7, 3, 98, 17, 96, 89, 25, 26, 15, 109, 107, 107, 71, 31, 35, 89, 77, 78, 75, 87, 83, 73, 71, 69, 65, 84, 74, 83, 91, 72, 91, 79, 91, 81, 65, 75, 85, 80, 87, 92, 69, 69, 22, 22, 22, 22, 110, 110, 110, 110, 102, 97, 99, 125, 115, 113, 115, 117, 115, 113, 115, 125, 99, 97, 99, 101, 99, 97, 99, 92, 80, 80, 84, 84, 80, 80, 92, 92, 96, 96, 100, 100, 96, 96, 124, 124, 112, 112, 116, 116, 112, 112, 124,
			124, 96, 96, 100, 100, 96, 96, 28, 28, 16, 16, 20, 20, 16, 16, 28, 28, 224, 224, 228, 228, 224, 224, 252, 252, 240, 240, 244, 244, 240, 240, 252, 252, 224, 224, 228, 228, 224, 224, 220, 220, 208, 208, 212, 212, 208, 208, 220, 220, 224, 224, 228, 228, 224, 224, 252, 252, 240, 240, 244, 244, 240, 240, 252, 252, 224, 224, 228, 228, 224, 224, 213, 205, 192, 192, 249, 225, 228, 228, 158, 152, 200, 193, 199, 211, 210, 209, 211, 177, 158, 233, 237, 195, 193, 205, 216, 219, 197, 135, 185, 177, 183, 176, 174, 174, 167, 171, 145, 153, 159, 152, 134, 134, 191, 179, 235, 227, 227, 242, 147, 179, 236, 236, 133, 141, 147, 162, 168, 176, 155, 153, 155, 157, 155, 153, 155, 149, 155, 153, 155, 157, 155, 153, 155, 133, 123, 121, 123, 125, 123, 121, 123, 117, 123, 121, 65, 67, 69, 67, 65, 67, 93, 83, 81, 83, 85, 83, 81, 83, 93, 67, 65, 67, 69, 67, 65, 67, 125, 115, 113, 115,
			236, 139, 166, 61, 51, 49, 51, 53, 51, 49, 51, 61, 35, 122, 122, 122, 122, 122, 122, 122, 122, 121, 123, 124, 120, 103, 101, 103, 25, 31, 30, 30, 22, 22, 22, 50, 61, 60, 53, 47, 54, 38, 39, 46, 59, 60, 61, 61, 33, 32, 54, 20, 11, 26, 50, 30, 14, 146, 251, 228, 175, 243, 203, 161, 206, 202, 170, 237, 197, 171, 239, 199, 162, 255, 202, 160, 244, 195, 190, 207, 231, 184, 213, 213, 180, 207, 252, 181, 238, 218, 176, 237, 42, 67, 47, 29, 77, 47, 46, 75, 40, 35, 72, 40, 28, 66, 10, 56, 93, 32, 42, 93, 4, 24, 89, 46, 51, 85, 16, 54, 94, 24, 50, 81, 50, 5, 109, 39, 22, 105, 26, 52, 101, 10, 8, 103, 26, 43, 96, 61, 23, 127, 32, 25, 118, 24, 40, 126, 18, 17, 119, 57, 29, 114, 46, 26, 15, 112, 86, 15, 78, 104, 4, 88, 102, 5, 90, 113, 3, 80, 86, 13, 88, 80, 28, 70, 80, 25, 104, 68, 20, 123, 102, 23, 109, 72, 18,
			120, 104, 40, 72, 75, 43, 90, 74, 40, 120, 84, 39, 72, 78, 32, 108, 78, 63, 97, 87, 60, 97, 90, 53, 124, 105, 58, 80, 75, 62, 104, 83, 48, 148, 133, 192, 148, 129, 202, 185, 171, 199, 153, 183, 196, 136, 174, 204, 134, 191, 220, 162, 189, 219, 145, 164, 219, 164, 138, 213, 189, 179, 223, 139, 165, 226, 170, 132, 230, 178, 131, 232, 181, 143, 235, 131, 188, 224, 140, 130, 224, 150, 158, 253, 137, 144, 248, 135, 169, 244, 157, 181, 249, 169, 135, 252, 180, 230, 136, 232, 235, 139, 193, 229, 133, 193, 230, 133, 237, 227, 143, 222, 206, 158, 192, 197, 157, 198, 241, 153, 211, 234, 149, 230, 200, 147, 226, 242, 144, 240, 220, 175, 192, 198, 169, 208, 225, 166, 251, 205, 165, 254, 199, 172, 194, 238, 184, 216, 219, 112, 56, 114, 47, 55, 32, 63, 36, 36, 52, 49, 38, 203, 216, 219, 204, 218, 220, 131, 193, 205, 196, 207, 143, 214, 201, 195, 67, 38, 23, 94, 21, 31, 89, 39, 9, 84, 37, 0, 87, 45, 3, 82,
			35, 58, 139, 128, 137, 190, 181, 205, 214, 227, 248, 98, 5, 44, 101, 0, 46, 154, 157, 152, 216, 197, 254, 231, 127, 22, 57, 114, 21, 61, 203, 200, 149, 230, 235, 197, 198, 222, 213, 173, 182, 189, 131, 129, 154, 4, 99, 78, 7, 126, 80, 248, 249, 24, 127, 124, 50, 77, 28, 79, 79, 30, 104, 75, 26, 117, 117, 23, 118, 189, 170, 190, 190, 173, 174, 165, 192, 212, 198, 206, 206, 215, 213, 250, 250, 249, 247, 246, 246, 232, 232, 236, 236, 232, 151, 168, 168, 78, 199, 175, 150, 193, 144, 147, 194, 143, 153, 194, 142, 153, 200, 155, 154, 213, 132, 135, 214, 129, 128, 210, 130, 141, 86, 66, 67, 89, 69, 87, 70, 107, 120, 123, 108, 122, 124, 121, 99, 107, 119, 121, 100, 97, 110, 106, 96, 115, 111, 119, 107, 107, 109, 108, 117, 118, 97, 96, 100, 120, 126, 96, 108, 69, 12, 9, 4, 11, 64, 0, 2, 5, 99, 106, 97, 86, 93, 37, 62, 37, 27, 25, 2, 156, 251, 214, 159, 246, 216, 112, 113, 118, 184, 203, 154, 245,
			245, 160, 214, 241, 160, 243, 243, 157, 252, 37, 57, 47, 51, 39, 42, 62, 62, 118, 44, 46, 45, 51, 55, 55, 48, 36, 36, 56, 37, 49, 52, 198, 222, 205, 219, 220, 192, 222, 213, 193, 198, 208, 213, 207, 200, 202, 215, 200, 212, 202, 131, 216, 222, 200, 220, 222, 137, 209, 194, 197, 210, 198, 193, 227, 228, 230, 169, 232, 238, 229, 225, 231, 231, 243, 233, 231, 227, 225, 247, 186, 254, 234, 235, 241, 237, 236, 252, 241, 242, 247, 248, 248, 240, 230, 240, 153, 158, 132, 157, 157, 213, 141, 153, 131, 143, 134, 128, 143, 139, 129, 129, 218, 143, 151, 154, 145, 138, 144, 153, 210, 157, 159, 133, 214, 149, 145, 213, 172, 164, 189, 167, 170, 171, 163, 168, 177, 227, 174, 174, 178, 231, 161, 189, 179, 168, 172, 187, 171, 182, 176, 185, 180, 178, 185, 189, 179, 179, 177, 173, 73, 78, 88, 93, 71, 64, 66, 64, 75, 80, 83, 72, 72, 64,
		];
		/// <summary>
		/// One slot per accessor, Text0 through Text78, so 78 + 1 = 79 slots, and null means not
		/// yet decoded. The index each accessor passes to Decode must equal its own number, or two
		/// accessors would share or overwrite a slot.
		/// </summary>
		internal static string[] cache = new string[78+1];
		/// <summary>
		/// The runtime runs this once, after the data initializer and before any accessor or Decode
		/// executes, so every slice is already rewritten when read. Running the transform a second
		/// time would restore the stored bytes, since XOR with the same values undoes itself.
		/// </summary>
		static StringTable () {
			// Walks every position, so the whole array is rewritten up front rather than per slice
			// on demand.
			for (int index = 0; index < data.Length; index++) {
				// The byte is XORed with its position and with 170, and the cast keeps only the
				// low eight bits, so only the position mod 256 matters. For example, position 300
				// acts as 300 - 256 = 44.
				data[index] = (byte) (data[index] ^ index ^ 170);
			}
		}
		/// <summary>
		/// Turns length bytes starting at offset into a string with UTF-8, and stores it in the
		/// given cache slot before returning it. Offset and length count bytes, not characters, so
		/// a slice holding multi-byte characters yields a string shorter than its length. Nothing
		/// is checked here; Encoding.GetString throws ArgumentOutOfRangeException if offset plus
		/// length runs past the array.
		/// </summary>
		static string Decode (int index, int offset, int length) {
			// With the default UTF8 encoding, bytes that are not valid UTF-8 become the
			// replacement character rather than throwing.
			string value = Encoding.UTF8.GetString (data, offset, length);
			// Filling the slot before returning makes later calls take the cache branch. Two
			// threads making the first call together may each decode and store an equal string.
			cache[index] = value;
			return value;
		}
		/// <summary>
		/// Every accessor follows this shape: return the cached string, or decode its own slice on
		/// the first call. Text0 reads bytes 0 to 27, 28 in all, and Text1 begins right after.
		/// </summary>
		public static string Text0 () => cache[0] ?? Decode (0, 0, 28);

        /// <summary>
        /// Slices run back to back: Text1 starts at 0 + 28 = 28 and Text2 at 28 + 58 = 86. Each
        /// later offset is again the previous offset plus the previous length.
        /// </summary>
        public static string Text1 () => cache[1] ?? Decode (1, 28, 58);

        /// <summary>
        /// Declared public, but the class is internal, so this and the other accessors are
        /// reachable only inside the assembly.
        /// </summary>
        public static string Text2 () => cache[2] ?? Decode (2, 86, 30);

        public static string Text3 () => cache[3] ?? Decode (3, 116, 33);

        public static string Text4 () => cache[4] ?? Decode (4, 149, 53);

        public static string Text5 () => cache[5] ?? Decode (5, 202, 27);

        public static string Text6 () => cache[6] ?? Decode (6, 229, 44);

        public static string Text7 () => cache[7] ?? Decode (7, 273, 51);

        public static string Text8 () => cache[8] ?? Decode (8, 324, 52);

        public static string Text9 () => cache[9] ?? Decode (9, 376, 57);

        /// <summary>
        /// Starts at 433 = 376 + 57, the end of Text9's slice, and takes 84 bytes up to 517.
        /// </summary>
        public static string Text10 () => cache[10] ?? Decode (10, 433, 84);

        public static string Text11 () => cache[11] ?? Decode (11, 517, 76);

        public static string Text12 () => cache[12] ?? Decode (12, 593, 14);

        /// <summary>
        /// The longest slice, 210 bytes from 607, so Text14 starts at 607 + 210 = 817.
        /// </summary>
        public static string Text13 () => cache[13] ?? Decode (13, 607, 210);

        public static string Text14 () => cache[14] ?? Decode (14, 817, 112);

        public static string Text15 () => cache[15] ?? Decode (15, 929, 27);

        /// <summary>
        /// Takes 122 bytes from 956, ending at 1078 where Text17 starts.
        /// </summary>
        public static string Text16 () => cache[16] ?? Decode (16, 956, 122);

        public static string Text17 () => cache[17] ?? Decode (17, 1078, 8);

        public static string Text18 () => cache[18] ?? Decode (18, 1086, 11);

        public static string Text19 () => cache[19] ?? Decode (19, 1097, 9);

        public static string Text20 () => cache[20] ?? Decode (20, 1106, 16);

        public static string Text21 () => cache[21] ?? Decode (21, 1122, 6);

        public static string Text22 () => cache[22] ?? Decode (22, 1128, 8);

        /// <summary>
        /// Covers 55 bytes from 1136 up to 1191, the offset that both Text24 and Text25 use.
        /// </summary>
        public static string Text23 () => cache[23] ?? Decode (23, 1136, 55);

        /// <summary>
        /// Length 0, so it reads no bytes and shares offset 1191 with Text25. Its decoded value is
        /// not null, so later calls still return from the cache.
        /// </summary>
        public static string Text24 () => cache[24] ?? Decode (24, 1191, 0);

        public static string Text25 () => cache[25] ?? Decode (25, 1191, 32);

        /// <summary>
        /// A single byte at 1223, so the result holds at most one character.
        /// </summary>
        public static string Text26 () => cache[26] ?? Decode (26, 1223, 1);

        public static string Text27 () => cache[27] ?? Decode (27, 1224, 14);

        public static string Text28 () => cache[28] ?? Decode (28, 1238, 7);

        public static string Text29 () => cache[29] ?? Decode (29, 1245, 42);

        public static string Text30 () => cache[30] ?? Decode (30, 1287, 12);

        public static string Text31 () => cache[31] ?? Decode (31, 1299, 39);

        public static string Text32 () => cache[32] ?? Decode (32, 1338, 42);

        /// <summary>
        /// Starts at 1380 = 1338 + 42, where Text32 ends, and spans 96 bytes to 1476.
        /// </summary>
        public static string Text33 () => cache[33] ?? Decode (33, 1380, 96);

        public static string Text34 () => cache[34] ?? Decode (34, 1476, 48);

        public static string Text35 () => cache[35] ?? Decode (35, 1524, 12);

        public static string Text36 () => cache[36] ?? Decode (36, 1536, 15);

        public static string Text37 () => cache[37] ?? Decode (37, 1551, 12);

        /// <summary>
        /// Six bytes from 1563; Text39 begins at 1563 + 6 = 1569.
        /// </summary>
        public static string Text38 () => cache[38] ?? Decode (38, 1563, 6);

        public static string Text39 () => cache[39] ?? Decode (39, 1569, 15);

        public static string Text40 () => cache[40] ?? Decode (40, 1584, 13);

        /// <summary>
        /// Two bytes from 1597 to 1599, which can hold one two-byte UTF-8 character or two one-byte
        /// ones.
        /// </summary>
        public static string Text41 () => cache[41] ?? Decode (41, 1597, 2);

        public static string Text42 () => cache[42] ?? Decode (42, 1599, 19);

        public static string Text43 () => cache[43] ?? Decode (43, 1618, 18);

        /// <summary>
        /// Four bytes from 1636; Text45 then starts at 1636 + 4 = 1640.
        /// </summary>
        public static string Text44 () => cache[44] ?? Decode (44, 1636, 4);

        public static string Text45 () => cache[45] ?? Decode (45, 1640, 3);

        public static string Text46 () => cache[46] ?? Decode (46, 1643, 22);

        public static string Text47 () => cache[47] ?? Decode (47, 1665, 24);

        public static string Text48 () => cache[48] ?? Decode (48, 1689, 5);

        public static string Text49 () => cache[49] ?? Decode (49, 1694, 2);

        public static string Text50 () => cache[50] ?? Decode (50, 1696, 6);

        public static string Text51 () => cache[51] ?? Decode (51, 1702, 6);

        public static string Text52 () => cache[52] ?? Decode (52, 1708, 4);

        public static string Text53 () => cache[53] ?? Decode (53, 1712, 4);

        public static string Text54 () => cache[54] ?? Decode (54, 1716, 3);

        public static string Text55 () => cache[55] ?? Decode (55, 1719, 4);

        public static string Text56 () => cache[56] ?? Decode (56, 1723, 5);

        public static string Text57 () => cache[57] ?? Decode (57, 1728, 6);

        public static string Text58 () => cache[58] ?? Decode (58, 1734, 3);

        /// <summary>
        /// Seventeen bytes from 1737 to 1754, where Text60 picks up.
        /// </summary>
        public static string Text59 () => cache[59] ?? Decode (59, 1737, 17);

        public static string Text60 () => cache[60] ?? Decode (60, 1754, 16);

        public static string Text61 () => cache[61] ?? Decode (61, 1770, 8);

        public static string Text62 () => cache[62] ?? Decode (62, 1778, 9);

        public static string Text63 () => cache[63] ?? Decode (63, 1787, 6);

        /// <summary>
        /// Two bytes at 1793, with Text65 following at 1795.
        /// </summary>
        public static string Text64 () => cache[64] ?? Decode (64, 1793, 2);

        public static string Text65 () => cache[65] ?? Decode (65, 1795, 4);

        public static string Text66 () => cache[66] ?? Decode (66, 1799, 8);

        public static string Text67 () => cache[67] ?? Decode (67, 1807, 5);

        public static string Text68 () => cache[68] ?? Decode (68, 1812, 6);

        public static string Text69 () => cache[69] ?? Decode (69, 1818, 16);

        public static string Text70 () => cache[70] ?? Decode (70, 1834, 12);

        public static string Text71 () => cache[71] ?? Decode (71, 1846, 3);

        public static string Text72 () => cache[72] ?? Decode (72, 1849, 13);

        public static string Text73 () => cache[73] ?? Decode (73, 1862, 4);

        public static string Text74 () => cache[74] ?? Decode (74, 1866, 9);

        public static string Text75 () => cache[75] ?? Decode (75, 1875, 18);

        public static string Text76 () => cache[76] ?? Decode (76, 1893, 14);

        /// <summary>
        /// Twenty bytes from 1907, ending at 1927 where Text78 starts.
        /// </summary>
        public static string Text77 () => cache[77] ?? Decode (77, 1907, 20);

        /// <summary>
        /// The final slice, 7 bytes from 1927, so together the accessors read bytes 0 through 1933,
        /// and the cache's last slot, 78, is filled here.
        /// </summary>
        public static string Text78 () => cache[78] ?? Decode (78, 1927, 7);
	}
}
