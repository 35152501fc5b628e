/*
 * Drives the World Edit (Creator) side of AnnoMode. It handles text commands that select, move,
 * turn, copy or delete built pieces, and it sorts editor modes into sculpt, area-capable and line
 * forms. It also draws the options panel and the top bar, and it enters and leaves the mode. Most
 * methods share the current editor `ed`, `crSelFor` (Forms or Copy under Select), `crForm` and the
 * set `crAreaEds`. `CrToggle` opens the mode. `CrLeave`, `CrToCity` and `CrTest` all close it
 * through `CrReset`, which stores the last editor and tab so the next `CrToggle` can restore them.
 * `DrawCreatorUi` redraws the whole layout on each IMGUI pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using HarmonyLib;
using UnityEngine;

namespace ValheimAnno;

public partial class AnnoMode : MonoBehaviour
{
	/// <summary>
	/// Takes `a[1]` as the action, defaulting to "info", with numeric arguments from `a[2]` on.
	/// Actions that do not return early fall through to the shared status line at the end.
	/// </summary>
	public string CrSelRemote(string[] a)
	{
		// Reads argument i as an invariant-culture float, or 0 when the array is too short.
		// Non-numeric text makes `float.Parse` throw.
		Func<int, float> f = (int i) => (i < a.Length) ? float.Parse(a[i], System.Globalization.CultureInfo.InvariantCulture) : 0f;
		string action = ((a.Length > 1) ? a[1] : "info");
		switch (action)
		{
		case "near":
		{
			Vector3 p = new Vector3(f(2), 0f, f(3));
			float r = ((a.Length > 4) ? f(4) : 10f);
			ZNetView best = null;
			// Compares squared XZ distances and shrinks `r2` to each accepted hit, so the loop
			// keeps the nearest view. Example: r=10 gives r2=100; a view 6 m away sets r2=36, so a
			// later one 7 m away (49) is rejected.
			float r2 = r * r;
			foreach (ZNetView view in CrAllViews())
			{
				Vector3 pos = view.transform.position;
				float distSq = (pos.x - p.x) * (pos.x - p.x) + (pos.z - p.z) * (pos.z - p.z);
				// With a sixth argument, "house" keeps only views whose ZDO has a non-empty
				// `DecoKey` string, and any other word keeps only those without one. With fewer
				// arguments there is no filter.
				if (distSq < r2 && CrSelectable(view) && (a.Length < 6 || ((a[5] == "house") == (view.GetZDO().GetString(DecoKey, "").Length > 0))))
				{
					r2 = distSq;
					best = view;
				}
			}
			if (best == null)
			{
				return "nothing near";
			}
			CrSetSel(new CrUnit[1] { CrUnitOf(best) }, a.Length > 6 && a[6] == "add", false);
			break;
		}
		case "move":
		{
			CrMoveStart(true);
			// Setting `crMoveFrom` to the pivot right after `CrMoveStart` makes the offset below
			// relative to the current pivot. Apply and commit then happen in one call.
			crMoveFrom = crMovePivot;
			Vector3 v = new Vector3(f(2), 0f, f(3));
			float y = ((a.Length > 4) ? f(4) : 0f);
			float turn = ((a.Length > 5) ? f(5) : 0f);
			CrMoveApply(v, turn, y);
			CrMoveCommit();
			break;
		}
		case "turn":
		{
			float d = ((a.Length > 2) ? f(2) : 15f);
			CrTurnSel(d);
			break;
		}
		case "dup":
			CrDuplicate();
			// The given X/Z offset is applied and committed only if `CrDuplicate` left a move in
			// progress.
			if (crMoving)
			{
				crMoveFrom = crMovePivot;
				CrMoveApply(new Vector3(f(2), 0f, f(3)), 0f, 0f);
				CrMoveCommit();
			}
			break;
		case "del":
			CrDeleteSel();
			break;
		case "floor":
			// The floor argument is truncated by the int cast, and a missing one gives floor 0.
			CrShowFloor((int)f(2));
			break;
		case "clear":
			CrClearSel();
			break;
		case "tool":
			// Only "pipette" picks the eyedrop tool; any other or missing word picks Select.
			SelectEd((a.Length > 2 && a[2] == "pipette") ? Ed.Eyedrop : Ed.Select);
			return "tool " + ed;
		case "pipette":
		{
			if (crSelU.Count <= 0)
			{
				return "nothing selected";
			}
			// The pipette samples only the first selected unit.
			CrUnit p = crSelU[0];
			SelectEd(Ed.Eyedrop);
			CrPipette(p);
			return "pipette ed=" + ed + " bp=" + ((crBp != null) ? crBp.Name : "-") + " piece=" + ((crPiece != null) ? crPiece.name : "-") + " stamp=" + (crStamp ?? "-");
		}
		}
		// The center is computed only for a non-empty selection. The line counts only non-null
		// objects, lists at most three names, and shows "-" when there are no floors.
		Vector3 center = ((crSelU.Count > 0) ? CrSelCenter() : Vector3.zero);
		return "sel=" + crSelU.Count + " objs=" + crSelU.Sum((CrUnit u) => u.Objs.Count((GameObject o) => o != null)) + " names=" + string.Join("|", crSelU.Take(3).Select((CrUnit u) => u.Name).ToArray()) + " center=" + center.x.ToString("0.0") + "," + center.y.ToString("0.0") + "," + center.z.ToString("0.0") + " floors=" + ((crFloors != null) ? string.Join("/", crFloors.Select((float fl) => fl.ToString("0.0")).ToArray()) : "-") + " shown=" + crFloor + " hidden=" + crHidR.Count + " moving=" + crMoving + " ed=" + ed + " undo=" + edUndo.Count;
	}

	/// <summary>
	/// True for the three forms that `CrFormOptions` draws as a line from a start point to an end
	/// point.
	/// </summary>
	private static bool IsLineForm(string f)
	{
		if (!(f == "Ridge") && !(f == "Canyon"))
		{
			return f == "Ramp";
		}
		return true;
	}

	private static bool IsSculpt(Ed e)
	{
		return Array.IndexOf(SculptEds, e) >= 0;
	}

	/// <summary>
	/// All sculpt editors share one `crAreaEds` entry under Raise, so choosing Area in one sculpt
	/// mode carries over to the others.
	/// </summary>
	private static Ed AreaKey(Ed e)
	{
		if (!IsSculpt(e))
		{
			return e;
		}
		return Ed.Raise;
	}

	private static bool AreaCapable(Ed e)
	{
		// Peak is checked first, so it never gets area mode even if it is in `SculptEds`.
		if (e != Ed.Peak)
		{
			if (!IsSculpt(e) && e != Ed.Paint && e != Ed.Clear && e != Ed.Forest && e != Ed.Veg)
			{
				return e == Ed.Rocks;
			}
			return true;
		}
		return false;
	}

	private bool CrAreaOn
	{
		// Area mode is on only inside the Creator, for an area-capable editor whose key is in
		// `crAreaEds`.
		get
		{
			if (Creator && AreaCapable(ed))
			{
				return crAreaEds.Contains(AreaKey(ed));
			}
			return false;
		}
	}

	/// <summary>
	/// Finds the palette entry matching the current tool and editor. Road uses the first "Paths"
	/// entry, and tools other than Road and Editor give null. Select picks the Forms or Copy group,
	/// and Fence matches `crLineGroup`. Any other editor takes the first entry whose E or Eds
	/// contains it, or null if none does.
	/// </summary>
	private CrTool CrActive()
	{
		if (tool == Tool.Road)
		{
			return CrPalette.FirstOrDefault((CrTool t) => t.Group == "Paths");
		}
		if (tool != Tool.Editor)
		{
			return null;
		}
		if (ed == Ed.Select)
		{
			return CrPalette.FirstOrDefault((CrTool t) => t.Group == ((crSelFor == "Forms") ? "Forms" : "Copy"));
		}
		if (ed == Ed.Fence)
		{
			return CrPalette.FirstOrDefault((CrTool t) => t.E == Ed.Fence && t.Group == crLineGroup);
		}
		foreach (CrTool crTool in CrPalette)
		{
			if (crTool.E == ed || (crTool.Eds != null && Array.IndexOf(crTool.Eds, ed) >= 0))
			{
				return crTool;
			}
		}
		return null;
	}

	private void CrSetForm(string f)
	{
		crForm = f;
		// Line forms switch to the Line editor and store the form in the EdLine setting, with
		// Ridge stored as "Wall". Other forms run under Select, and `edSelHas` is reset only when
		// switching into Forms, which drops a pending rectangle.
		if (IsLineForm(f))
		{
			if (ed != Ed.Line)
			{
				SelectEd(Ed.Line);
			}
			Plugin.EdLine.Value = ((f == "Ridge") ? "Wall" : f);
			crSelFor = null;
			return;
		}
		if (ed != Ed.Select || crSelFor != "Forms")
		{
			SelectEd(Ed.Select);
			edSelHas = false;
		}
		crSelFor = "Forms";
	}

	private string CrCurForm()
	{
		if (ed != Ed.Line)
		{
			return crForm;
		}
		// Reverses the mapping in `CrSetForm`. Any stored value other than Wall or Canyon reads as
		// Ramp.
		return Plugin.EdLine.Value switch
		{
			"Wall" => "Ridge", 
			"Canyon" => "Canyon", 
			_ => "Ramp", 
		};
	}

	private bool CrAreaChips(float x, ref float y, float w)
	{
		if (!AreaCapable(ed))
		{
			return false;
		}
		bool areaOn = CrAreaOn;
		// Two half-width chips with a 6 px gap: for w=300 each is 147 wide and the second starts
		// at x+153.
		Rect r = new Rect(x, y, (w - 6f) / 2f, 30f);
		Rect r2 = new Rect(r.xMax + 6f, y, r.width, 30f);
		if (EdChip(r, "Brush", !areaOn, "crarea:brush", "Paint with the brush, as long as you hold the mouse.") && areaOn)
		{
			crAreaEds.Remove(AreaKey(ed));
		}
		if (EdChip(r2, "Area", areaOn, "crarea:area", "Drag out a rectangle – the whole area is done at once.") && !areaOn)
		{
			crAreaEds.Add(AreaKey(ed));
			// Switching to Area hides the brush ring and ends any open brush stroke, so a
			// half-done stroke is not left running.
			HideRing();
			EdEndStroke();
		}
		y += 38f;
		// Read again so the hint and return value already reflect a chip clicked in this pass.
		areaOn = CrAreaOn;
		if (areaOn)
		{
			UI.Text(new Rect(x, y, w, 40f), "<color=#b3b0a3>Drag out an area on the map (up to " + Mathf.RoundToInt(EdMaxSel) + " m). It's applied as soon as you let go.</color>", UI.TinyWrap);
			y += 42f;
		}
		return areaOn;
	}

	/// <summary>
	/// Draws the options for the current editor and returns false for editors it does not handle.
	/// </summary>
	private bool CrOptionsMerged(float x, ref float y, float w)
	{
		if (IsSculpt(ed))
		{
			CrLabel(x, ref y, w, "Mode");
			int pick = CrChips(x, ref y, w, SculptNames, Array.IndexOf(SculptEds, ed), "crsculpt", SculptEds.Select(EdTip).ToArray());
			// A negative pick means no chip was clicked. `crLastSculpt` remembers the newly chosen
			// mode.
			if (pick >= 0 && SculptEds[pick] != ed)
			{
				SelectEd(SculptEds[pick]);
				crLastSculpt = ed;
			}
			if (CrAreaChips(x, ref y, w))
			{
				// In area mode only Raise, Lower and Roughen show an amount, and Terrace shows its
				// step height. Brush mode shows the brush basics instead.
				if (ed == Ed.Raise || ed == Ed.Lower || ed == Ed.Roughen)
				{
					CrAmount(x, ref y, w);
				}
				if (ed == Ed.Terrace)
				{
					float stepH = CrSlider(x, ref y, w, "Step height", "brush_crstep", Plugin.EdStepH.Value, 1f, 20f, (float v) => Mathf.RoundToInt(v) + " m", "Height of each terrace step.");
					// The setting is rewritten only when the slider moved by more than 0.01, and
					// it is stored rounded to whole metres.
					if (Mathf.Abs(stepH - Plugin.EdStepH.Value) > 0.01f)
					{
						Plugin.EdStepH.Value = Mathf.Round(stepH);
					}
				}
			}
			else
			{
				CrBrushBasics(x, ref y, w, terrain: true);
			}
			return true;
		}
		switch (ed)
		{
		case Ed.Line:
			CrFormOptions(x, ref y, w);
			return true;
		case Ed.Select:
			if (crSelFor == "Forms")
			{
				CrFormOptions(x, ref y, w);
			}
			else
			{
				CrCopyOptions(x, ref y, w);
			}
			return true;
		case Ed.Forest:
		case Ed.Veg:
		{
			Rect rect = new Rect(x, y, (w - 6f) / 2f, 30f);
			Rect rect2 = new Rect(rect.xMax + 6f, y, rect.width, 30f);
			// Each chip switches only when it is not already active, and it records the plant
			// editor in `crLastPlant`.
			if (EdChip(rect, "Trees", ed == Ed.Forest, "crplant:trees", "One kind of tree, as a forest.") && ed != Ed.Forest)
			{
				SelectEd(Ed.Forest);
				crLastPlant = ed;
			}
			if (EdChip(rect2, "Mixes", ed == Ed.Veg, "crplant:mixes", "Mixed plants: meadows, groves, bushes, flowers – your own mixes too.") && ed != Ed.Veg)
			{
				SelectEd(Ed.Veg);
				crLastPlant = ed;
			}
			y += 38f;
			if (ed == Ed.Forest)
			{
				CrLabel(x, ref y, w, "Trees");
				int pick = CrChips(x, ref y, w, TreeTypes, Array.IndexOf(TreeTypes, Plugin.EdTree.Value), "crtree", null);
				if (pick >= 0)
				{
					Plugin.EdTree.Value = TreeTypes[pick];
				}
				// Trees can use either the brush or an area. Mixes always show the area chips and
				// the preset list 0, and Rocks use preset list 1.
				if (!CrAreaChips(x, ref y, w))
				{
					CrBrushBasics(x, ref y, w, terrain: false);
				}
			}
			else
			{
				CrAreaChips(x, ref y, w);
				CrPresetOptions(x, ref y, w, 0);
			}
			return true;
		}
		case Ed.Rocks:
			CrAreaChips(x, ref y, w);
			CrPresetOptions(x, ref y, w, 1);
			return true;
		default:
			return false;
		}
	}

	private void CrFormOptions(float x, ref float y, float w)
	{
		string form = CrCurForm();
		CrLabel(x, ref y, w, "Form");
		int pick = CrChips(x, ref y, w, FormNames, Array.IndexOf(FormNames, form), "crform", FormTips);
		if (pick >= 0)
		{
			CrSetForm(FormNames[pick]);
			// The local `form` is updated as well, so the width slider and hint below match the
			// click in this same pass.
			form = FormNames[pick];
		}
		if (IsLineForm(form))
		{
			CrSizeSlider(x, ref y, w, "Width", "Half the width of the line. Keys: " + In.SizeKeys + ".");
		}
		CrAmount(x, ref y, w);
		UI.Text(new Rect(x, y, w, 40f), "<color=#b3b0a3>" + (IsLineForm(form) ? "Click the start point, then the end point." : ("Drag out an area on the map (up to " + Mathf.RoundToInt(EdMaxSel) + " m). The " + form.ToLowerInvariant() + " appears as soon as you let go.")) + "</color>", UI.TinyWrap);
		y += 42f;
	}

	private void CrCopyOptions(float x, ref float y, float w)
	{
		// The size and Copy button appear only once a rectangle exists, and Paste only when a
		// clipboard exists.
		if (!edSelHas)
		{
			UI.Text(new Rect(x, y, w, 44f), "Drag out an area on the map (up to " + Mathf.RoundToInt(EdMaxSel) + " m) – ground, plants, rocks and built pieces.", UI.TinyWrap);
			y += 48f;
		}
		else
		{
			UI.Text(new Rect(x, y, w, 26f), Mathf.RoundToInt(edSel.width) + " × " + Mathf.RoundToInt(edSel.height) + " m selected", UI.Small);
			y += 30f;
			if (EdChip(new Rect(x, y, w, 30f), "Copy  (Ctrl+C)", on: false, "crop:copy", "Copies the area."))
			{
				EdSelOp("Copy");
			}
			y += 38f;
		}
		if (edClip != null)
		{
			if (EdChip(new Rect(x, y, w, 30f), edPasting ? "Pasting ... (R turns)" : "Paste  (Ctrl+V)", edPasting, "crop:paste", "Place the copied area. R turns it, right click stops."))
			{
				StartEdPaste();
			}
			y += 38f;
		}
	}

	private void CrAfterSelect()
	{
		// Runs only for Forms under Select or for another editor in area mode. While dragging it
		// does nothing, and until a rectangle exists it only shows a hover hint.
		bool forForms = ed == Ed.Select && crSelFor == "Forms";
		bool areaMode = ed != Ed.Select && CrAreaOn;
		if (forForms || areaMode)
		{
			if (edSelDrag)
			{
				return;
			}
			if (!edSelHas)
			{
				hoverText = ((forForms ? crForm : ((CrActive() != null) ? (CrActive().Name + " · " + ed) : ed.ToString())) + "  ·  drag out an area");
				return;
			}
			try
			{
				// Forms run `EdSelOp` with the form name, Veg and Rocks fill through
				// `CrVegFillSel`, and other editors run `EdSelOp` with the editor's name.
				if (forForms)
				{
					EdSelOp(crForm);
				}
				else if (ed == Ed.Veg || ed == Ed.Rocks)
				{
					CrVegFillSel();
				}
				else
				{
					EdSelOp(ed.ToString());
				}
			}
			catch (Exception e)
			{
				Plugin.Quiet(e, "Creator.Area");
			}
			// The rectangle is cleared even after a logged exception, so each finished rectangle
			// is applied at most once.
			edSelHas = false;
			HideEdLine();
		}
	}

	private void CrPathKindChips(float x, ref float y, float w)
	{
		Rect r = new Rect(x, y, (w - 6f) / 2f, 30f);
		Rect rect = new Rect(r.xMax + 6f, y, r.width, 30f);
		// "Straight" is on exactly while the Road tool is active. Choosing it selects the first
		// road definition that is not an area, if one exists.
		bool grid = tool == Tool.Road;
		if (EdChip(r, "Curved", !grid, "crpathkind:curved", "Draw a path with smooth curves. Ramps, tunnels and bridges come by themselves.") && grid)
		{
			CrPick(CrPalette.First((CrTool q) => q.Group == "Paths"));
		}
		if (EdChip(rect, "Straight (grid)", grid, "crpathkind:grid", "Straight paths snapped to the building grid, like in the City Builder.") && !grid)
		{
			Roads.RDef rDef = Roads.All.FirstOrDefault((Roads.RDef road) => !road.Area);
			if (rDef != null)
			{
				SelectRoad(rDef);
				Features.Use("creator.roads");
			}
		}
		y += 38f;
	}

	private static float CrLW
	{
		get
		{
			// A negative stored width means it has not been loaded yet, so the config value is
			// read once. Hidden panels report width 0, and otherwise the width is clamped to the
			// allowed range.
			if (crLW < 0f)
			{
				crLW = Plugin.CrLeftWidth.Value;
			}
			if (crHideAll || Plugin.CrLeftHidden.Value)
			{
				return 0f;
			}
			return Mathf.Clamp(crLW, CrLeftMin, CrLeftMax);
		}
	}

	private static float CrRW
	{
		get
		{
			if (crRW < 0f)
			{
				crRW = Plugin.CrRightWidth.Value;
			}
			if (crHideAll || Plugin.CrRightHidden.Value)
			{
				return 0f;
			}
			return Mathf.Clamp(crRW, CrRightMin, CrRightMax);
		}
	}

	public static bool CrBlocked
	{
		get
		{
			// False when the zone system is missing or the key lookup throws.
			ZoneSystem instance = ZoneSystem.instance;
			try
			{
				if (instance != null)
				{
					return instance.GetGlobalKey(CrBlockKey);
				}
				return false;
			}
			catch
			{
				return false;
			}
		}
	}

	public static bool CrMultiplayer
	{
		get
		{
			if (ZNet.instance != null)
			{
				return !ZNet.IsSinglePlayer;
			}
			return false;
		}
	}

	public static bool CrIsAdmin
	{
		get
		{
			ZNet instance = ZNet.instance;
			// Without a network, in single player or on the server the local player counts as
			// admin. Otherwise ZNet decides, and an exception counts as not admin.
			if (instance == null || ZNet.IsSinglePlayer || instance.IsServer())
			{
				return true;
			}
			try
			{
				return instance.LocalPlayerIsAdminOrHost();
			}
			catch
			{
				return false;
			}
		}
	}

	private static bool CrAllowed
	{
		get
		{
			// A blocked world limits the Creator to admins, and an unblocked one allows everyone.
			if (CrBlocked)
			{
				return CrIsAdmin;
			}
			return true;
		}
	}

	private static void CrSay(string s)
	{
		Player localPlayer = Player.m_localPlayer;
		if (localPlayer != null)
		{
			localPlayer.Message(MessageHud.MessageType.Center, s);
		}
	}

	private void CrToggle()
	{
		// A second toggle leaves. Entering needs permission, and it first activates AnnoMode if it
		// is not active, showing the reason when `CanEnter` refuses.
		if (Creator)
		{
			CrLeave();
			return;
		}
		if (!CrAllowed)
		{
			CrSay("On this world World Edit is for admins only");
			return;
		}
		if (!Active)
		{
			if (!CanEnter(out var miss))
			{
				Player localPlayer = Player.m_localPlayer;
				if (localPlayer != null)
				{
					localPlayer.Message(MessageHud.MessageType.Center, miss);
				}
				return;
			}
			SetActive(on: true);
		}
		// The previous tab is remembered for `CrReset` to restore, unless it was already the World
		// Editor tab.
		crPrevTab = ((tab == "World Editor") ? null : tab);
		Creator = true;
		settingsOpen = false;
		CancelPlacement();
		ClearSelection();
		SelectEd(crLastEd);
		Features.Use("creator.open");
		Toast("World Edit  ·  " + Plugin.CreatorKey.Value + " back to your Viking" + (Plugin.CityActive ? ("  ·  " + Plugin.ToggleKey.Value + " city view") : "") + "  ·  " + Plugin.CrPanelsKey.Value + " hides the panels");
	}

	private void CrLeave()
	{
		CrReset();
		SetTool(Tool.None);
		SetActive(on: false);
	}

	private void CrToCity()
	{
		CrReset();
		SetTool(Tool.None);
		Toast("City view");
	}

	private void CrReset()
	{
		if (Creator)
		{
			// `ed` is saved before the reset below, so e.g. Veg is remembered even though `ed`
			// then becomes Raise. Because Creator is cleared further down, a second call does not
			// overwrite the saved editor.
			crLastEd = ed;
		}
		CrSelReset();
		// These five editors do not stay active outside the Creator and fall back to Raise.
		if (ed == Ed.Fence || ed == Ed.Veg || ed == Ed.Pick || ed == Ed.Eyedrop || ed == Ed.Biome)
		{
			ed = Ed.Raise;
		}
		if (crBpGhost != null)
		{
			crBpGhost.SetActive(false);
		}
		if (crPieceGhost != null)
		{
			crPieceGhost.SetActive(false);
		}
		Creator = false;
		crHist = false;
		crTyping = false;
		EdLeave();
		crPts.Clear();
		CrDeselect();
		if (crPrevTab != null)
		{
			tab = crPrevTab;
			crPrevTab = null;
		}
	}

	private void CrTest()
	{
		Vector3 focus = Focus;
		// Needs loaded terrain under the camera focus. The Viking home is set 0.4 above the ground
		// there before leaving as in `CrLeave`.
		if (!TerrainWriter.Loaded(focus.x, focus.z))
		{
			Toast("Move the camera over loaded land first");
			return;
		}
		vikingHome = new Vector3(focus.x, Util.Ground(focus) + 0.4f, focus.z);
		haveVikingHome = true;
		CrReset();
		SetTool(Tool.None);
		SetActive(on: false);
		Player localPlayer = Player.m_localPlayer;
		if (localPlayer != null)
		{
			localPlayer.Message(MessageHud.MessageType.Center, "Test run  ·  " + Plugin.CreatorKey.Value + " back to the Creator");
		}
		Features.Use("creator.test");
	}

	private void DrawCreatorUi()
	{
		// Cleared at the start of each pass. Ghosts are hidden once the editor no longer uses
		// them.
		crTyping = false;
		if (crBpGhost != null && ed != Ed.House && crBpGhost.activeSelf)
		{
			crBpGhost.SetActive(value: false);
		}
		if (crPieceGhost != null && ed != Ed.Piece && crPieceGhost.activeSelf)
		{
			crPieceGhost.SetActive(value: false);
		}
		CrResizeEvents();
		CrTopBar();
		try
		{
			// A failure while drawing these chips is logged, and the rest of the UI still draws.
			CoChips();
		}
		catch (Exception e)
		{
			Plugin.Quiet(e, "CoEdit.Chips");
		}
		CrPaletteUi();
		CrInspector();
		CrSelGui();
		if (!crHideAll)
		{
			CrBrowser();
		}
		if (crHist)
		{
			CrHistory();
		}
		// After all widgets have drawn, a mouse-up ends any drag on a slider whose id starts with
		// "brush_cr".
		if (Event.current.type == EventType.MouseUp && sliderDrag != null && sliderDrag.StartsWith("brush_cr"))
		{
			sliderDrag = null;
		}
	}

	private void CrTopBar()
	{
		UI.Frame(Reg(new Rect(0f, 0f, UI.W, CrTopH)));
		UI.TextShadow(new Rect(18f, -7f, 200f, CrTopH), "WORLD EDIT", UI.Head);
		string world = (ZNet.instance != null) ? ZNet.instance.GetWorldName() : "";
		UI.Text(new Rect(20f, 15f, 228f, 44f), "<color=#b3b0a3>" + world + "</color>", UI.Tiny);
		float x = CrTopX;
		float y = 11f;
		Rect undoBtn = new Rect(x, y, 150f, 34f);
		// The undo and redo tooltips name the newest entry of their list.
		if (EdChip(undoBtn, "Undo  (Ctrl+Z)", on: false, "cr:undo", (edUndo.Count > 0) ? ("Undo: " + edUndo[edUndo.Count - 1].What) : "Nothing to undo"))
		{
			EdUndoLast();
		}
		Rect redoBtn = new Rect(undoBtn.xMax + 6f, y, 110f, 34f);
		if (EdChip(redoBtn, "Redo  (Ctrl+Y)", on: false, "cr:redo", (edRedo.Count > 0) ? ("Redo: " + edRedo[edRedo.Count - 1].What) : "Nothing to redo"))
		{
			EdRedoLast();
		}
		Rect historyBtn = new Rect(redoBtn.xMax + 8f, y, 150f, 34f);
		if (EdChip(historyBtn, "History (" + edUndo.Count + ")", crHist, "cr:history", "All steps you can undo. Click one to go back to before it."))
		{
			crHist = !crHist;
		}
		// The right-hand buttons are laid out from the screen edge leftward, each one moving rightEdge
		// past its own width plus a gap.
		float rightEdge = UI.W - 16f;
		Rect exitBtn = new Rect(rightEdge - 170f, y, 170f, 34f);
		rightEdge = exitBtn.x - 8f;
		// Clicking exit skips the other right-hand buttons for this pass. City view and Test
		// return at once because their handlers have already reset the Creator.
		if (EdChip(exitBtn, "Viking  (" + Plugin.CreatorKey.Value + ")", on: false, "cr:exit", "Leave World Edit and play your Viking where you left him."))
		{
			CrLeave();
		}
		else
		{
			if (Plugin.CityActive)
			{
				Rect cityViewBtn = new Rect(rightEdge - 150f, y, 150f, 34f);
				rightEdge = cityViewBtn.x - 8f;
				if (EdChip(cityViewBtn, "City view  (" + Plugin.ToggleKey.Value + ")", on: false, "cr:city", "Switch to the city builder."))
				{
					CrToCity();
					return;
				}
			}
			Rect testBtn = new Rect(rightEdge - 150f, y, 150f, 34f);
			rightEdge = testBtn.x - 8f;
			if (EdChip(testBtn, "▶  Test here", on: false, "cr:test", "Spawns your Viking at the middle of the screen so you can walk around in what you built. " + Plugin.CreatorKey.Value + " brings you back to the Creator."))
			{
				CrTest();
				return;
			}
			Rect settingsBtn = new Rect(rightEdge - 120f, y, 120f, 34f);
			rightEdge = settingsBtn.x - 18f;
			if (EdChip(settingsBtn, "Settings", settingsOpen, "cr:settings", "Mod settings"))
			{
				settingsOpen = !settingsOpen;
			}
			float viewRight = rightEdge;
			if (Plugin.CityMod)
			{
				Rect valheimSizeBtn = new Rect(rightEdge - 140f, y, 140f, 34f);
				// City size sits left of Valheim size: 6 px gap, each 140 wide.
				Rect citySizeBtn = new Rect(valheimSizeBtn.x - 6f - 140f, y, 140f, 34f);
				if (EdChip(citySizeBtn, "City size", !Plugin.EdRealSize.Value, "cr:size_city", "<b>Tree and rock size</b>\nValheim size: what you place looks exactly like that when you play your Viking.\nCity builder size: small like in the city view."))
				{
					Plugin.EdRealSize.Value = false;
				}
				if (EdChip(valheimSizeBtn, "Valheim size", Plugin.EdRealSize.Value, "cr:size_valheim", "<b>Tree and rock size</b>\nValheim size: what you place looks exactly like that when you play your Viking.\nCity builder size: small like in the city view."))
				{
					Plugin.EdRealSize.Value = true;
				}
				viewRight = citySizeBtn.x - 14f;
			}
			// The view setting is clamped to 0..2 and each click cycles it: 2 → (2+1)%3 = 0.
			int viewMode = Mathf.Clamp(Plugin.CrViewDist.Value, 0, 2);
			Rect viewBtn = new Rect(viewRight - 150f, y, 150f, 34f);
			if (EdChip(viewBtn, "View:  " + CrView.Names[viewMode], viewMode > 0, "cr:view", CrViewTip))
			{
				Plugin.CrViewDist.Value = (viewMode + 1) % 3;
				Toast("View distance: " + CrView.Names[Plugin.CrViewDist.Value]);
				Features.Use("creator.view");
			}
		}
	}
}
