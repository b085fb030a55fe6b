namespace mr;

/// <summary>
/// The second part of the hidden texts. The first commit holds only these accessors' names: their
/// texts and their bytes in the block are not in it, so each span is empty and starts where the
/// first part's block ends (4917). Indexes continue after the first part's last one (354), so the
/// cache holds 355 + 22 slots.
/// </summary>
internal partial class alz {
	public static string Jq () { return ggw [355] ?? ReadString (355, 4917, 0); }
	public static string JR () { return ggw [356] ?? ReadString (356, 4917, 0); }
	public static string Jr () { return ggw [357] ?? ReadString (357, 4917, 0); }
	public static string JS () { return ggw [358] ?? ReadString (358, 4917, 0); }
	public static string Js () { return ggw [359] ?? ReadString (359, 4917, 0); }
	public static string JT () { return ggw [360] ?? ReadString (360, 4917, 0); }
	public static string Jt () { return ggw [361] ?? ReadString (361, 4917, 0); }
	public static string JU () { return ggw [362] ?? ReadString (362, 4917, 0); }
	public static string Ju () { return ggw [363] ?? ReadString (363, 4917, 0); }
	public static string JV () { return ggw [364] ?? ReadString (364, 4917, 0); }
	public static string Jv () { return ggw [365] ?? ReadString (365, 4917, 0); }
	public static string JW () { return ggw [366] ?? ReadString (366, 4917, 0); }
	public static string Jw () { return ggw [367] ?? ReadString (367, 4917, 0); }
	public static string JX () { return ggw [368] ?? ReadString (368, 4917, 0); }
	public static string Jx () { return ggw [369] ?? ReadString (369, 4917, 0); }
	public static string Lo () { return ggw [370] ?? ReadString (370, 4917, 0); }
	public static string LP () { return ggw [371] ?? ReadString (371, 4917, 0); }
	public static string Lp () { return ggw [372] ?? ReadString (372, 4917, 0); }
	public static string LQ () { return ggw [373] ?? ReadString (373, 4917, 0); }
	public static string Lq () { return ggw [374] ?? ReadString (374, 4917, 0); }
	public static string LR () { return ggw [375] ?? ReadString (375, 4917, 0); }
	public static string Lr () { return ggw [376] ?? ReadString (376, 4917, 0); }
}
