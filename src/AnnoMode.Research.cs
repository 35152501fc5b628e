/*
 * Draws the research window, the info panels of the scout lodge and skald buildings, world-space
 * plates for sites, peers and expeditions, and minimap markers for sites, expeditions and scouts.
 * Every method is immediate-mode GUI: it lays out rectangles, draws them and tests hover and
 * clicks in the same pass, and it runs again each frame. Across frames the methods share state
 * kept on the partial class: researchOpen and researchRow drive the research window, tip collects
 * the tooltip for the frame, and buttons that hand over to another screen set mapOpen or
 * researchOpen, clear playerOn and empty selBuildings.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
namespace ValheimAnno {
public partial class AnnoMode:MonoBehaviour {
  /// <summary>
  /// Instance state of the partial class, shared by its methods here and elsewhere. The readonly
  /// collections keep one instance for the object's lifetime and are filled or cleared in place;
  /// selBuildings, for example, is cleared here whenever another screen takes over.
  /// </summary>
  readonly System.Collections.Generic.List<PendingBuild>pendingBuilds=new List<PendingBuild>();
  readonly System.Collections.Generic.List<GameObject>selTrees=new List<GameObject>();
  readonly System.Collections.Generic.List<AnnoBuilding>selBuildings=new List<AnnoBuilding>();
  readonly System.Collections.Generic.HashSet<string>skipKinds=new HashSet<string>();
  readonly System.Collections.Generic.List<AnnoBuilding>selStashB=new List<AnnoBuilding>();
  readonly System.Collections.Generic.List<GameObject>selStashT=new List<GameObject>();
  readonly System.Collections.Generic.List<Soldier>selSoldiers=new List<Soldier>();
  /// <summary>
  /// Starts at positive infinity, so any distance measured to it is infinite until it is set.
  /// </summary>
  Vector3 loadWaitAt=Vector3.positiveInfinity;
  string bpSearch="";
  readonly Dictionary<int,KeyValuePair<float,int>>ageCache=new Dictionary<int,KeyValuePair<float,int>>();
  readonly Dictionary<int,KeyValuePair<float,int>>nearCache=new Dictionary<int,KeyValuePair<float,int>>();
  Heightmap.Biome crBiome=Heightmap.Biome.Plains;
  bool crBiomeVeg=true;
  string bpbSearch="";
  string vhSearchField="";
  readonly List<GameObject>pasteItemGhosts=new List<GameObject>();
  readonly List<bool>pasteItemBlocked=new List<bool>();
  readonly List<GameObject>pasteRoadGhosts=new List<GameObject>();
  Vector3 pastePivot=Vector3.positiveInfinity;
  float pasteLastYaw=float.NaN;
  readonly List<KeyValuePair<AnnoBuilding,Vector3>>areaCenters=new List<KeyValuePair<AnnoBuilding,Vector3>>();
  readonly HashSet<AnnoBuilding>areaHits=new HashSet<AnnoBuilding>();
  Vector3 rangeAt=Vector3.positiveInfinity;
  readonly List<GameObject>upgradeGhosts=new List<GameObject>();
  /// <summary>
  /// Unlike its neighbours this list isn't readonly, so the whole list can be swapped for another.
  /// </summary>
  List<Levels.Spot>upgradeSpots=new List<Levels.Spot>();
  readonly Dictionary<long,float>weights=new Dictionary<long,float>();
  readonly HashSet<string>crTilesPending=new HashSet<string>();
  readonly List<CrUnit>crSelU=new List<CrUnit>();
  readonly List<GameObject>crMoveObjs=new List<GameObject>();
  readonly List<Vector3>crMovePos=new List<Vector3>();
  readonly List<Quaternion>crMoveRot=new List<Quaternion>();
  int crFloor=-1;
  readonly List<Renderer>crHidR=new List<Renderer>();
  readonly List<Collider>crHidC=new List<Collider>();
  Vector3 crStampScale=Vector3.one;
  Ed crLastPlant=Ed.Veg;
  string crForm="Hill";
  readonly HashSet<Ed>crAreaEds=new HashSet<Ed>();
  float crInspH=400;
  string crLineGroup="Fences";
  readonly List<Vector3>crPts=new List<Vector3>();
  int crDragPt=-1;
  string crAddBiome="Meadows";
  float crRiverW=6;
  float crRiverD=1.8f;
  float crRiverBank=6;
  float crRiverLevel=40;
  float crRiverStep=.6f;
  float crLakeD=3;
  float crLakeBank=8;
  float crLakeLevel=40;
  string crPieceSearch="";
  readonly List<Vector3>crPieceSnaps=new List<Vector3>();
  bool crPieceSnap=true;
  string crBpSearch="";
  bool crBpLevel=true;
  bool crBpClear=true;
  int wantIdx=1;
  int giveN=10;
  int wantN=10;
  /// <summary>
  /// Starts with NaN in x; any arithmetic or comparison on that component yields NaN or false until
  /// it is overwritten.
  /// </summary>
  Vector3 coastAt=new Vector3(float.NaN,0,0);
  readonly List<Dictionary<long,float>>brushUndo=new List<Dictionary<long,float>>();
  int townN=10;
  Rank inviteRank=Rank.Citizen;
  readonly List<EdStep>edUndo=new List<EdStep>();
  readonly List<EdStep>edRedo=new List<EdStep>();
  readonly HashSet<int>attackPick=new HashSet<int>();
  readonly HashSet<int>heroPick=new HashSet<int>();
  float mapZoom=1;
  Vector2 mapCenter=new Vector2(float.NaN,0);
  float zoomFrom=1;
  float zoomTo=1;
  float zoomDur=-1;
  void DrawResearch() {
    // The panel is capped at 1060 by 720 and keeps margins on small screens. At 1920x900, w is
    // 1060 and h is min(720, 770), which is 720. It is centred and shifted up 20 px.
    float w=Mathf.Min(1060,UI.W-60),h=Mathf.Min(720,UI.H-130);
    Rect full=Reg(new Rect((UI.W-w)/2,(UI.H-h)/2-20,w,h)); UI.Frame(full);
    UI.TextShadow(new Rect(full.x,full.y+12,w,32),"Research",UI.Title);
    UI.Text(new Rect(full.x,full.y+44,w,18),UI.Fmt(Mathf.FloorToInt(Tech.Knowledge))+" knowledge  ·  +"+Tech.PerMinute.ToString("0.#")+" per minute  ·  Skald's Fires and treaties bring knowledge",UI.TinyC);
    UI.Divider(full.x+40,full.y+70,w-80);
    // Returning straight away skips the rest of the window for this frame once it is closed.
    if(UI.CloseButton(new Rect(full.xMax-46,full.y+14,30,30))){researchOpen=false;return;}
    // A picked tab (researchRow above 0) wins; otherwise AutoRow chooses the row on every frame.
    int row=researchRow>0?researchRow:AutoRow();
    // Tabs share the width minus 8 px gaps, at most 220 each, and left centres the strip. With w
    // 1060 and 5 rows, (1020-32)/5 is 197.6.
    int rows=Tech.MaxRow; float rw=Mathf.Min(220,(w-40-(rows-1)*8)/rows),left=full.x+(w-rows*rw-(rows-1)*8)/2,top=full.y+82;
    for(int r=1;r<=rows;r++) {
      Rect tr=Reg(new Rect(left+(r-1)*(rw+8),top,rw,34)); Name("row:"+r,tr);
      bool sel=row==r,open=Tech.RowOpen(r); int done=Tech.All.Count(t=>t.Row==r&&Tech.Has(t.Id)),tot=Tech.All.Count(t=>t.Row==r);
      UI.Nine(tr,sel?UI.SlotOn:UI.Hover(tr)?UI.SlotHi:UI.Slot,9);
      // Rows are 1-based, so Ages.Roman is read at r-1 while Tech.RowGate below is indexed by r
      // itself.
      UI.Text(tr,(sel?"<color=#f5d07a>":"")+"Row "+Ages.Roman[r-1]+"  <size=12><color="+(open?"#b3b0a3":"#ff7a62")+">"+(open?done+"/"+tot:"locked")+"</color></size>"+(sel?"</color>":""),UI.SmallC);
      if(UI.Hover(tr)&&!open)tip="<b>Row "+Ages.Roman[r-1]+"</b>\n"+Tech.RowGate[r];
      if(UI.Click(tr))researchRow=r;
    }
    float y=top+46;
    bool open2=Tech.RowOpen(row);
    UI.Text(new Rect(full.x,y,w,18),open2?"<color=#9ee377>Open for research</color>":"<color=#ff7a62>"+Tech.RowGate[row]+"</color>",UI.TinyC);
    y+=26;
    float colW=(w-60)/3,colL=full.x+30;
    // Only the first three entries of Tech.Branches get a column.
    for(int c=0;c<3;c++)UI.Text(new Rect(colL+c*colW,y,colW-12,24),"<color=#f5d07a>"+Tech.Branches[c]+"</color>",UI.SmallC);
    y+=30;
    // maxPer starts at 1, so an empty row never divides by zero in the slot height below.
    int maxPer=1;for(int c=0;c<3;c++)maxPer=Mathf.Max(maxPer,Tech.All.Count(t=>t.Row==row&&t.Branch==Tech.Branches[c]));
    // The tallest column fits in the space left, at most 128 px per card. With 470 px left and 4
    // techs, each slot is 117.5, and cards use slot-8 to leave a gap.
    float slot=Mathf.Min(128,(full.yMax-20-y)/maxPer);
    for(int c=0;c<3;c++) {
      var list=Tech.All.Where(t=>t.Row==row&&t.Branch==Tech.Branches[c]).ToList();
      for(int i=0;i<list.Count;i++)TechCard(list[i],new Rect(colL+c*colW,y+i*slot,colW-12,slot-8));
    }
  }
  void TechCard(TechDef t,Rect cr) {
    Name("tech:"+t.Id,cr);
    bool have=Tech.Has(t.Id);
    // Tech.Blocker returns null when nothing stands in the way; gateOk only controls the hover
    // highlight.
    string blocked=Tech.Blocker(t);bool gateOk=blocked==null;
    bool hover=UI.Hover(cr);
    UI.Nine(cr,have?UI.SlotOn:hover&&gateOk?UI.SlotHi:UI.Slot,9);
    // Unresearched blocked cards are dimmed during Repaint only: alpha .92 if the tech is Ready
    // and its row is open, .55 otherwise. GUI.color is reset further down so later drawing isn't
    // tinted.
    if(!have&&blocked!=null&&UI.Repaint)GUI.color=new Color(1,1,1,t.Ready&&Tech.RowOpen(t.Row)?.92f:.55f);
    Sprite ic=Icons.Item(t.Icon)??Icons.Piece(t.Icon);
    UI.Icon(new Rect(cr.x+10,cr.y+10,34,34),ic,1);
    UI.Text(new Rect(cr.x+52,cr.y+8,cr.width-60,22),(have?"<color=#9ee377>":"")+"<size=15>"+t.Name+"</size>"+(have?"</color>":""),UI.Small);
    // The status is chosen in this order: researched, not ready, blocker text, then clickable.
    string state=have?"<color=#9ee377>Researched</color>":!t.Ready?"<color=#b3b0a3>Coming later</color>":blocked!=null?"<color=#ff7a62>"+blocked+"</color>":"<color=#9ee377>Click to research</color>";
    UI.Text(new Rect(cr.x+52,cr.y+29,cr.width-60,16),"<size=11>"+state+"</size>",UI.Small);
    // Below the header the description gets 8 px less when researched and 30 px less when the cost
    // row is drawn; under 14 px it is left out.
    float y=cr.y+50,dh=cr.height-50-(have?8:30);
    if(dh>14)UI.Text(new Rect(cr.x+12,y,cr.width-22,dh),"<size=12>"+t.Desc+"</size>",WrapL);
    if(!have) {
      float bx=cr.x+12,by=cr.yMax-24;
      UI.Icon(new Rect(bx,by,18,18),Icons.Item("Thunderstone")??Icons.Item("Ruby"),1);
      // The knowledge cost turns red while stored knowledge is below it.
      UI.Text(new Rect(bx+22,by-1,50,20),"<size=13><color="+(Tech.Knowledge>=t.Cost?"#efe6cf":"#ff7a62")+">"+t.Cost+"</color></size>",UI.Small);
      if(t.Goods.Count>0)UI.CostRow(bx+72,by,t.Goods,18,UI.Tiny);
    }
    GUI.color=Color.white;
    if(hover)tip="<b>"+t.Name+"</b>\n"+t.Desc+"\n\n"+state;
    // The click reaches Tech.Research even on blocked cards. Any non-null string it returns is
    // shown in place of the success toast.
    if(!have&&UI.Click(cr))Toast(Tech.Research(t)??t.Name+" researched!");
  }
  void ScoutLodgeInfo(AnnoBuilding b,float x,ref float y,float cw){
    var scs=Scouts.Of(b.Bid);int q=Scouts.Queue(b);
    Section(x,ref y,cw,"Scouts  "+scs.Count+" / "+Scouts.PerLodgeOf(b));
    foreach(var s in scs){
      UI.Icon(new Rect(x,y,26,26),Icons.Item("CapeDeerHide")??Icons.Item("ArmorLeatherChest"),1);
      UI.Text(new Rect(x+32,y,cw-300,26),"<size=13>"+Scout.StateOf(s)+"</size>",UI.Small);
      float bx=x+cw-262;
      // Both orders pass Vector3.zero, so only the mode carries the meaning.
      if(UI.Button(new Rect(bx,y-2,84,28),"Explore"))Scouts.Order(s,SMode.Roam,Vector3.zero);
      // Send marks this scout as the one waiting for a map target, opens the world map and closes
      // the building panel.
      if(UI.Button(new Rect(bx+88,y-2,84,28),"Send…")){scoutTargeting=s;mapOpen=true;playerOn=false;selBuildings.Clear();}
      if(UI.Button(new Rect(bx+176,y-2,86,28),"Recall"))Scouts.Order(s,SMode.Guard,Vector3.zero);
      y+=34;
    }
    // Training progress is ProdTimer over TrainSeconds, so 15 s of 30 fills half the bar.
    if(q>0){UI.Text(new Rect(x,y,200,18),"Training ("+q+" waiting)",UI.Small);UI.Bar(new Rect(x+200,y+4,cw-210,11),b.ProdTimer/Scouts.TrainSeconds);y+=26;}
    Section(x,ref y,cw,"Train a scout");
    // CostRow returns the x just past the goods, which places the Viking icon after them.
    float nxt=UI.CostRow(x,y,Scouts.TrainCost,22,UI.Small);
    int free=Mathf.Max(0,Economy.FreeWorkers(1));
    UI.Icon(new Rect(nxt+10,y-1,24,24),Icons.Item(TierItem(1)));
    UI.Text(new Rect(nxt+38,y,220,22),"1 Viking  <size=12><color=#b3b0a3>("+free+" free)</color></size>",UI.Small);
    Rect tr=new Rect(x+cw-150,y-6,150,32);
    // && binds tighter than ||, so free building alone enables the button. Otherwise it needs room
    // (scouts plus queue under capacity), a free worker and the goods.
    bool can=DevTools.FreeBuild||scs.Count+q<Scouts.PerLodgeOf(b)&&free>0&&Economy.Has(Scouts.TrainCost);
    if(UI.Button(tr,"Train",false,can))Toast(Scouts.Train(b)??"Scout in training");
    if(UI.Hover(tr))tip="<b>Train a scout</b>\nTakes "+Mathf.RoundToInt(Scouts.TrainSeconds)+" s. Scouts run into the fog on their own and uncover the land. Send them somewhere with the world map.";
    y+=38;
  }
  void SkaldInfo(AnnoBuilding b,float x,ref float y,float cw){
    Section(x,ref y,cw,"Knowledge");
    // The label below describes the formula; the number shown comes from Tech.SkaldRate. By that
    // text, 4 homes give 1 + 2 = 3.0.
    float r=Tech.SkaldRate(b);
    UI.Icon(new Rect(x,y,34,34),Icons.Item("Thunderstone")??Icons.Item("Ruby"));
    UI.Text(new Rect(x+42,y-2,300,22),"+"+r.ToString("0.#")+" <size=13><color=#b3b0a3>per minute</color></size>",UI.Num);
    UI.Text(new Rect(x+42,y+20,cw-50,18),"1 base + 0.5 for every home within 30 m",UI.Tiny);
    y+=50;Section(x,ref y,cw,"Total");
    UI.Text(new Rect(x,y,cw,22),UI.Fmt(Mathf.FloorToInt(Tech.Knowledge))+" knowledge stored  ·  +"+Tech.PerMinute.ToString("0.#")+" per minute in total",UI.Small);
    y+=30;
    if(UI.Button(new Rect(x,y,200,32),"Open research",false,true)){researchOpen=true;playerOn=false;selBuildings.Clear();}
    // The feast button appears only once the "skaldfeast" tech is researched.
    if(Tech.Has("skaldfeast")) {
      Rect fr=new Rect(x+210,y,Mathf.Min(260,cw-210),32);
      // The wait text rounds up, so 61 s left reads "2 min".
      string ftxt=Tech.FeastActive?"Feast: "+Mathf.CeilToInt(Tech.FeastLeft)+" s left":Tech.FeastReadyIn>0?"Next feast in "+Mathf.CeilToInt(Tech.FeastReadyIn/60)+" min":"Hold a feast ("+Tech.FeastMead+" mead)";
      // Enabled only when no feast runs and the cooldown is over; HoldFeast returns null on
      // success.
      if(UI.Button(fr,ftxt,false,!Tech.FeastActive&&Tech.FeastReadyIn<=0)){Toast(Tech.HoldFeast()??"The skalds hold a feast: double taxes for "+Mathf.RoundToInt(Tech.FeastSeconds/60)+" minutes!");}
      if(UI.Hover(fr))tip="<b>Skald Feast</b>\n"+Tech.FeastMead+" mead for "+Mathf.RoundToInt(Tech.FeastSeconds/60)+" minutes of double taxes. Once every "+Mathf.RoundToInt(Tech.FeastCooldown/60)+" minutes.";
    }
    y+=40;
  }
  void DrawSiteLabels(Camera cam) {
    foreach(var s in Sites.All) { if(!s.Discovered)continue; Vector3 p=Sites.Pos(s);
      // Distance ignores height because y is zeroed. Sites beyond 650 m, or whose point 12 m above
      // the terrain ToScreen rejects, get no plate.
      Vector3 d=p-Focus;d.y=0;if(d.magnitude>650)continue;if(!ToScreen(cam,new Vector3(p.x,AnnoWorld.Height(p)+12,p.z),out var sc))continue;
      string top="<color=#"+ColorUtility.ToHtmlStringRGB(Sites.KindColor(s))+">"+s.Name+"</color>";
      string bot=Sites.KindNames[s.Kind]+"  ·  "+Sites.StatusName(s);
      Vector2 tw=UI.Small.CalcSize(new GUIContent(top)),bw=UI.Tiny.CalcSize(new GUIContent(bot));
      // The plate is the wider of the two lines plus 28 px padding, and its bottom edge sits on
      // the projected point.
      float bw2=Mathf.Max(tw.x,bw.x)+28,bh=44;
      var br=new Rect(sc.x-bw2/2,sc.y-bh,bw2,bh);UI.PlateBox(br);
      UI.Text(new Rect(br.x,br.y+3,bw2,22),top,UI.SmallC);UI.Text(new Rect(br.x,br.y+23,bw2,17),bot,UI.TinyC);
      Reg(br);if(UI.Hover(br))tip="Click to open";if(UI.Click(br))OpenSite(s.Id);
    }
    // ToList iterates a copy, so changes to Peers.All during DrawPeerPlate can't break the loop.
    // Null peers and peers without buildings are skipped.
    foreach(var pr in Peers.All.Values.ToList()){ if(pr==null||pr.Buildings<=0)continue;
      Vector3 d=pr.Home-Focus;d.y=0;if(d.magnitude>650)continue;
      DrawPeerPlate(cam,pr);
    }
    foreach(var x in Expeditions.All) {
      Vector3 base0=new Vector3(x.X,0,x.Z);Vector3 d=base0-Focus;d.y=0;if(d.magnitude>500)continue;
      // The projection only gates the plate. Expeditions use a 500 m radius and sit 5 m above the
      // ground.
      if(!ToScreen(cam,new Vector3(base0.x,AnnoWorld.Height(base0)+5,base0.z),out _))continue;
      bool threat=x.Kind==Expeditions.Raid;
      WorldPlate(cam,new Vector3(base0.x,AnnoWorld.Height(base0)+5,base0.z),(threat?"<color=#ff7a62>":"<color=#9fd8ff>")+x.Label+"</color>");
    }
  }
  void DrawMinimapSites() {
    foreach(var s in Sites.All) { if(!s.Discovered)continue;
      if(!MapPoint(Sites.Pos(s),out Vector2 p))continue;
      // A 12 px dark dot under a 10 px coloured one gives each site a 1 px outline.
      UI.Tex(new Rect(p.x-6,p.y-6,12,12),UI.Dot,new Color(0,0,0,.6f));UI.Tex(new Rect(p.x-5,p.y-5,10,10),UI.Dot,Sites.KindColor(s));
    }
    foreach(var x in Expeditions.All){if(!MapPoint(new Vector3(x.X,0,x.Z),out var p))continue;
      UI.Tex(new Rect(p.x-6,p.y-6,12,12),UI.Diamond,x.Kind==Expeditions.Raid?UI.Red:new Color(.6f,.85f,1));
    }
    // Scouts are drawn from their ZDOs; null, invalid or aboard ones get no dot.
    foreach(var z in Roster.ScoutZdos){ if(z==null||!z.IsValid()||Scouts.IsAboard(z))continue;
      if(!MapPoint(z.GetPosition(),out var p))continue;UI.Tex(new Rect(p.x-3,p.y-3,6,6),UI.Dot,Color.white);
    }
  }
}
}
