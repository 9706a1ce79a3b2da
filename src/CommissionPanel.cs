/*
 * Builds a full-screen overlay above the merchant item screen that hides and disables that screen.
 * It then draws a desk of two choice cards: today's items on the left, and a reservable pool on
 * the right, or a replacement or close action when an order is already paid. Open creates the
 * panel and registers it as Plugin.Panel, and Initialize captures the screen's offers, button
 * templates and canvas-group state. Every later change goes through Render, which discards and
 * rebuilds the whole desk from pools, index and reviewing. LateUpdate keeps the desk scaled and
 * focused, Pay commits through Plugin.Book, and Dismiss undoes what Initialize changed and
 * destroys the panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Buildings;
using SuperFantasyKingdom.UI;
using UnityEngine; using UnityEngine.EventSystems; using UnityEngine.InputSystem; using UnityEngine.Localization.Components;
using UnityEngine.UI;
using TMPro;
namespace CaravanCommissions{internal sealed partial class CommissionPanel:MonoBehaviour{private static readonly AccessTools.FieldRef<UICardItem,string>CardId=AccessTools.FieldRefAccess<UICardItem,string>("m_ItemIdentifier");private static readonly AccessTools.FieldRef<UICardItem,TextMeshProUGUI>CardDescription=AccessTools.FieldRefAccess<UICardItem,TextMeshProUGUI>("description");private static readonly AccessTools.FieldRef<UICardItem,TextMeshProUGUI>CardTitle=AccessTools.FieldRefAccess<UICardItem,TextMeshProUGUI>("title");private const int Price=CommissionPayment.Price;private string[] expectedOrder,todayText;private BuildingType source;private UIOverlayMerchant merchant;private Plugin.Visit visit;private List<Pool>pools;private Item[]today;private ResourceData material;private ResourceType materialType;private readonly List<(CanvasGroup control,float alpha,bool added)>hidden=new List<(CanvasGroup,float,bool)>();private TMP_Text sample;private CanvasGroup native;private bool oldInteractable,oldRaycasts,addedGroup;
/// <summary>
/// Buttons cloned for footers and plates. nativeButton is the screen's Minimize button, and
/// backTemplate is its Cancel button, or nativeButton when Cancel is absent.
/// </summary>
private Button nativeButton,backTemplate;
/// <summary>
/// Holder of the worker overlay's "Less"/"More" arrow buttons, which Arrow clones; null when that
/// prefab or child is missing.
/// </summary>
private Transform arrowTemplate;
/// <summary>
/// Sizes are in desk units: DeskSize is the reference rect that all fractional anchors on the page
/// refer to. The 304-unit spacing between card centres in Render equals CardWidth plus CardGap.
/// LastBackFrame is stamped by every Back call.
/// </summary>
private const float CardWidth=280,CardHeight=420,CardGap=24; internal static int LastBackFrame=-1; private static readonly Vector2 DeskSize=new Vector2(664,630),FooterSize=new Vector2(230,36);
private const float FooterEdgeScale=3; private enum RecoveryArt{None,PaidItems,CloseOrder}
/// <summary>
/// page is the current desk root, replaced on each Render. index selects from pools, and
/// enteredFrame is the frame of the last rebuild, on which clicks and shortcuts are ignored.
/// </summary>
private RectTransform page;private int index,enteredFrame;private bool reviewing;
/// <summary>
/// panelSelection remembers the last desk control that held selection so LateUpdate can hand it
/// back to a gamepad.
/// </summary>
private GameObject panelSelection;private RectTransform poolHints;private PoolShortcutHint previousHint,nextHint;
private static readonly Color Ink=new Color(.075f,.105f,.13f),Parchment=new Color32(229,204,161,255),Cream=new Color32(255,245,220,255);
/// <summary>
/// True whenever Initialize found a pending paid order, so the desk offers a free exchange or close
/// instead of a paid commission.
/// </summary>
private bool Exchange=>expectedOrder!=null;
/// <summary>
/// Plugin.Panel is set before Initialize so that Dismiss, which only acts on the registered panel,
/// can undo a half-finished setup before the exception is rethrown.
/// </summary>
internal static void Open(UIOverlayMerchant merchant,Plugin.Visit visit){var panel=new GameObject("Caravan Commissions",typeof(RectTransform),typeof(Canvas),typeof(CanvasScaler),typeof(GraphicRaycaster)).AddComponent<CommissionPanel>();try{Plugin.Panel=panel;panel.Initialize(merchant,visit);}catch{panel.Dismiss();throw;}}
/// <summary>
/// Only the first three cards whose ids are still available are kept as today's offers. The canvas
/// sorts at short.MaxValue-1 to draw above the merchant screen, and the clear "Input shield" image
/// stretches over the whole canvas to catch pointer hits. Each screen child's alpha, and whether
/// its CanvasGroup was added here, is recorded for Dismiss; children are hidden except "Image",
/// dimmed to 78%. CreatePoolHints must run before Render because FitDesk scales poolHints.
/// </summary>
private void Initialize(UIOverlayMerchant screen,Plugin.Visit current){merchant=screen;visit=current;pools=Pool.Eligible(visit.Guest);expectedOrder=Plugin.Book.Pending?Plugin.Book.items:null;var cards=screen.GetComponentsInChildren<UICardItem>().Where(c=>OfferIds.Available(CardId(c),Pool.Identify)).Take(3).ToArray();today=cards.Select(c=>AddressablesManager.Instance.GetItem(CardId(c))).ToArray();todayText=cards.Select(ImmediateOfferText).ToArray();RefreshMaterial();sample=screen.GetComponentInChildren<TMP_Text>(true);var canvas=GetComponent<Canvas>();canvas.renderMode=RenderMode.ScreenSpaceOverlay;canvas.sortingOrder=short.MaxValue-1;nativeButton=screen.transform.Find("Panel/Buttons/Minimize/Button")?.GetComponent<Button>();var template=Resources.Load<GameObject>("UI/OverlayMessage")?.transform.Find("Buttons");backTemplate=screen.transform.Find("Panel/Buttons/Cancel/Button")?.GetComponent<Button>()??nativeButton;sample=template?.parent.Find("Message")?.GetComponent<TMP_Text>()??sample;arrowTemplate=Resources.Load<GameObject>("UI/OverlayElementWorker")?.transform.Find("Amount");Box("Input shield",transform,0,0,1,1).gameObject.AddComponent<Image>().color=Color.clear;foreach(Transform child in screen.transform){var group=child.GetComponent<CanvasGroup>();bool added=group==null;if(added)group=child.gameObject.AddComponent<CanvasGroup>();hidden.Add((group,group.alpha,added));group.alpha=child.name=="Image"?group.alpha*.78f:0;}native=screen.GetComponent<CanvasGroup>();addedGroup=native==null;if(addedGroup)native=screen.gameObject.AddComponent<CanvasGroup>();oldInteractable=native.interactable;oldRaycasts=native.blocksRaycasts;native.interactable=native.blocksRaycasts=false;CreatePoolHints();Render();}
internal bool OwnsCurrentScreen=>Plugin.IsCurrent(merchant);
/// <summary>
/// Closes itself once the merchant screen is no longer current or the visit is over. A selection
/// inside the desk is mirrored to GamepadManager; with a gamepad, selection that strays outside is
/// pulled back unless the pause menu is open.
/// </summary>
private void LateUpdate(){if(!OwnsCurrentScreen||!visit.Available){Dismiss();return;}FitDesk();var input=GamepadManager.Instance;var selected=EventSystem.current?.currentSelectedGameObject;var scheme=input.GetCurrentControlScheme();if(selected!=null&&selected.transform.IsChildOf(page)){panelSelection=selected;if(input.GetGameObjectToSelect()!=selected)input.SetGameObjectToSelect(selected,true);}else if(scheme=="Gamepad"&&panelSelection!=null&&PauseMenuManger.Instance?.InMenu()!=true)Focus(panelSelection);UpdatePoolShortcuts(input,selected);}
/// <summary>
/// Anchors are fractions of the parent and offsets are zeroed, so the rect fills its anchor box
/// exactly; with equal min and max anchors the size comes from a later sizeDelta.
/// </summary>
private static RectTransform Box(string name,Transform parent,float left,float bottom,float right,float top){var rect=new GameObject(name,typeof(RectTransform)).GetComponent<RectTransform>();rect.SetParent(parent,false);rect.anchorMin=new Vector2(left,bottom);rect.anchorMax=new Vector2(right,top);rect.offsetMin=rect.offsetMax=Vector2.zero;return rect;}
/// <summary>
/// Example on a 1920x1080 canvas at UI scale 1: insets are min(88,194.4)=88 and min(56,97.2)=56,
/// height allows 936/630≈1.49 and width 1843/664≈2.78, so the scale caps at 1.2. The page shifts
/// (56-88)/2=-16 to centre it between the insets.
/// </summary>
private void FitDesk(){var size=((RectTransform)transform).rect.size;float uiScale=SettingsManager.Instance.GetUIScaling(),topInset=Mathf.Min(88*uiScale,size.y*.18f),bottomInset=Mathf.Min(56,size.y*.09f);float scale=Mathf.Min(Mathf.Approximately(uiScale,1)?1.2f:uiScale,(size.y-topInset-bottomInset)/DeskSize.y,size.x*.96f/DeskSize.x);page.localScale=Vector3.one*scale;page.anchoredPosition=new Vector2(0,(bottomInset-topInset)*.5f);poolHints.localScale=Vector3.one*Mathf.Min(uiScale,1.2f,size.x*.94f/poolHints.rect.width);}
/// <summary>
/// The hint strip hangs from the bottom-right corner, 16 units in and 14 up, and stays hidden until
/// UpdatePoolShortcuts finds a usable binding.
/// </summary>
private void CreatePoolHints(){poolHints=Box("Pool shortcuts",transform,1,0,1,0);poolHints.pivot=new Vector2(1,0);poolHints.sizeDelta=new Vector2(366,42);poolHints.anchoredPosition=new Vector2(-16,14);Surface(poolHints,null,new Color32(14,17,24,226)).raycastTarget=false;previousHint=CreatePoolHint("Previous Pool",.014f,.54f);nextHint=CreatePoolHint("Next Pool",.54f,.986f);poolHints.gameObject.SetActive(false);}
/// <summary>
/// Each row puts its caption on the right and shares the left third between a key-name label and a
/// glyph image, both filled later by PoolShortcutHint.
/// </summary>
private PoolShortcutHint CreatePoolHint(string caption,float left,float right){var row=Box(caption,poolHints,left,.04f,right,.96f);Label("Action",row,caption,.355f,0,1,1,22,TextAlignmentOptions.Left).color=Cream;var key=Label("Key name",row,"",.012f,0,.32f,1,21,TextAlignmentOptions.Center);key.color=Cream;var glyph=Box("Game glyph",row,.04f,.06f,.31f,.94f).gameObject.AddComponent<Image>();glyph.raycastTarget=false;glyph.preserveAspect=true;return new PoolShortcutHint(row,key,glyph);}
/// <summary>
/// Hints hide during review, with fewer than two pools, or under the pause menu. A press counts
/// only when its hint's Refresh returned true; pressing both or neither does nothing, and the frame
/// of the last rebuild is skipped. The name of a selected desk control is passed on so focus
/// returns to the same control after the rebuild.
/// </summary>
private void UpdatePoolShortcuts(GamepadManager pad,GameObject selected){if(reviewing||pools.Count<2||PauseMenuManger.Instance?.InMenu()==true){poolHints.gameObject.SetActive(false);return;}var input=pad.GetPlayerInput();var previousAction=input?.actions?.FindAction("Overlay/Left",false);var nextAction=input?.actions?.FindAction("Overlay/Right",false);bool previous=previousHint.Refresh(previousAction,input,pad),next=nextHint.Refresh(nextAction,input,pad);poolHints.gameObject.SetActive(previous||next);bool previousPressed=previous&&previousAction.WasPerformedThisFrame(),nextPressed=next&&nextAction.WasPerformedThisFrame();if(previousPressed==nextPressed||Time.frameCount==enteredFrame)return;string chosen=selected!=null&&selected.transform.IsChildOf(page)?selected.name:null;Cycle(previousPressed?-1:1,chosen);}
private static Image Surface(RectTransform rect,Sprite sprite,Color color){var image=rect.gameObject.AddComponent<Image>();image.sprite=sprite;if(sprite!=null)image.type=Image.Type.Sliced;image.color=color;return image;}
/// <summary>
/// Borrows font, material and sprite asset from sample so text matches the game; auto-sizing
/// shrinks long text down to size 12 instead of overflowing.
/// </summary>
private TMP_Text Label(string name,RectTransform parent,string value,float left,float bottom,float right,float top,int maxSize,TextAlignmentOptions alignment=TextAlignmentOptions.Left){var label=Box(name,parent,left,bottom,right,top).gameObject.AddComponent<TextMeshProUGUI>();if(sample!=null){label.font=sample.font;label.fontSharedMaterial=sample.fontSharedMaterial;label.spriteAsset=sample.spriteAsset;}label.enableAutoSizing=true;label.fontSizeMin=12;label.fontSizeMax=maxSize;label.alignment=alignment;label.raycastTarget=false;label.color=Ink;label.text=value;return label;}
/// <summary>
/// TryGetValue leaves paidCosts null for cards with no recorded price, which OfferText treats as no
/// cost. The card's own title and description text wins over the item's data when present.
/// </summary>
private static string ImmediateOfferText(UICardItem card){Plugin.CardPrices.TryGetValue(card,out var paidCosts);var item=AddressablesManager.Instance.GetItem(CardId(card));return OfferText(CardTitle(card)?.text??item.GetTitle(),CardDescription(card)?.text??item.GetDescription(),paidCosts);}
/// <summary>
/// Only the first cost is shown. Example: title "Sword" with a cost of 2 of a resource named "Gold"
/// gives "&lt;b&gt;Sword (2 Gold)&lt;/b&gt;" then the description on a new line.
/// </summary>
internal static string OfferText(string title,string description,ResourceAmount[] costs=null){if(costs!=null&&costs.Length>0){var price=costs[0];var data=RaceManager.Instance.GetResourceData(price.type);title+=$" ({price.amount} {data?.GetName()??price.type.ToString()})";}return "<b>"+title+"</b>\n"+description;}
/// <summary>
/// Card width as a desk fraction is 280/1328≈0.211 on each side of center, and height runs from 0.1
/// to 0.1+420/630≈0.767. The silver frame marks future choices and bronze marks today's. Only
/// clickable cards catch raycasts and get a Button; otherwise button is null.
/// </summary>
private RectTransform ChoiceCard(string action,string title,Races kingdom,Item[] items,float center,out Button button,bool future,Action click=null,string[] nativeText=null,bool enabled=true,RecoveryArt recoveryArt=RecoveryArt.None){float half=CardWidth/(2*DeskSize.x);var card=Box(action,page,center-half,.1f,center+half,.1f+CardHeight/DeskSize.y);var frame=future?ChoiceFrame.Silver:ChoiceFrame.Bronze;var background=Surface(card,frame,frame!=null?Color.white:(Color)new Color32(92,54,40,255));background.type=Image.Type.Simple;background.raycastTarget=click!=null;button=click==null?null:AddControl(card,background,click,enabled,ChoiceFrame.Rim(future));
// The illustration fills the upper half of the card, and ForKingdom supplies both this art and the
// header plate used below.
var art=Box("Kingdom illustration",card,.0286f,.4762f,.9714f,.981f);var (landscape,nameplate)=ChoiceFrame.ForKingdom(kingdom);var kingdomArt=Surface(art,landscape,Color.white);kingdomArt.type=Image.Type.Simple;kingdomArt.raycastTarget=false;
var resource=Helper.Instance.GetKingdomResource(kingdom);var crest=resource==ResourceType.Nothing?null:RaceManager.Instance.GetResourceIcon(resource);
// Caravan art is optional; its presence decides where the crest goes.
var caravanArt=CaravanIllustration.Get(kingdom);if(caravanArt!=null){var caravan=Surface(Box("Kingdom caravan",art,.075f,.245f,.925f,.98f),caravanArt,Color.white);caravan.type=Image.Type.Simple;caravan.preserveAspect=true;caravan.raycastTarget=false;}
// With caravan art the crest shrinks to a top-left badge; without it the crest becomes the centred
// picture.
if(crest!=null){var headerIcon=Surface(caravanArt!=null?Box("Kingdom crest",art,.065f,.8f,.18f,.945f):Box("Kingdom crest",art,.23f,.3f,.77f,.89f),crest,Color.white);headerIcon.type=Image.Type.Simple;headerIcon.preserveAspect=true;headerIcon.raycastTarget=false;}if(recoveryArt!=RecoveryArt.None)AddRecoveryIllustration(art,items,recoveryArt==RecoveryArt.CloseOrder);
// The header strip is what ChoiceCard returns, so callers reach the card through
// header.parent.parent (header, then art, then card) and Arrow places pool arrows at the header's
// ends around the title.
var header=Box("Kingdom header",art,.035f,.025f,.965f,.259f);var headerPlate=Surface(header,nameplate,nameplate!=null?Color.white:(Color)new Color32(17,15,22,217));headerPlate.type=Image.Type.Simple;headerPlate.raycastTarget=false;var pool=Label("Pool",header,title,.21f,.11f,.79f,.9f,26,TextAlignmentOptions.Center);pool.color=Cream;
pool.fontStyle=FontStyles.Bold;
var actionLabel=Label("Action",card,action,.07f,.375f,.93f,.465f,30,TextAlignmentOptions.Center);actionLabel.color=Cream;
// Future cards use shorter rows (0.087 against 0.106) to fit more items. A null item is skipped
// but still uses its row slot, so later rows keep their positions. Blue and purple tags are
// swapped for lighter shades to stay readable on the dark card.
actionLabel.fontStyle=FontStyles.Bold;float top=.354f,rowHeight=future?.087f:.106f;for(int row=0;row<items.Length;row++){float rowTop=top-row*rowHeight;var item=items[row];if(item==null)continue;var icon=Surface(Box("Item icon",card,.056f,rowTop-rowHeight*.85f,.149f,rowTop-.004f),item.GetIcon(),Color.white);icon.type=Image.Type.Simple;icon.preserveAspect=true;icon.raycastTarget=false;var offer=nativeText==null?OfferText(item.GetTitle(),item.GetDescription()):nativeText[row];offer=offer.Replace("<color=blue>","<color=#A9D2FF>").Replace("<color=purple>","<color=#E4BBFF>");var name=Label("Item",card,offer,.168f,rowTop-rowHeight,.948f,rowTop,22);name.color=Cream;}
// A close-order card always explains itself, while a paid-items card only does so when every entry
// is null.
var recoveryText=recoveryArt==RecoveryArt.CloseOrder?"Close the order without an item or refund.":recoveryArt==RecoveryArt.PaidItems&&!items.Any(item=>item!=null)?"No paid items remain available.":null;if(recoveryText!=null){var recovery=Label("Recovery details",card,recoveryText,.09f,.16f,.91f,.35f,22,TextAlignmentOptions.Center);recovery.color=Cream;}return header;}
/// <summary>
/// At most two item icons are shown; with none, a coin (closing) or a closed chest (paid items)
/// stands in. Two emblems sit at centres 0.33 and 0.67 with half-width 0.14, and a single one sits
/// at 0.5 with half-width 0.175. If no sprite is found at all, an "X" or "?" glyph is drawn.
/// </summary>
private void AddRecoveryIllustration(RectTransform art,Item[] items,bool closeOrder){var sprites=items.Where(item=>item!=null).Select(item=>item.GetIcon()).Where(sprite=>sprite!=null).Take(2).ToArray();if(sprites.Length==0)sprites=new[]{closeOrder?RaceManager.Instance.GetResourceIcon(ResourceType.GoldCoin):ClosedChestSprite()};bool two=sprites.Length==2;float emblemHalf=two?.14f:.175f,top=two?.43f:.38f,bottom=two?.78f:.82f;var border=closeOrder?new Color32(174,100,86,255):new Color32(195,155,105,255);var interior=closeOrder?new Color32(54,28,37,255):new Color32(39,32,45,255);for(int i=0;i<sprites.Length;i++){float center=two?.33f+.34f*i:.5f;var emblem=Box("Recovery emblem",art,center-emblemHalf,top,center+emblemHalf,bottom);Surface(emblem,null,border).raycastTarget=false;var inner=Box("Emblem inset",emblem,.045f,.045f,.955f,.955f);Surface(inner,null,interior).raycastTarget=false;var sprite=sprites[i];if(sprite!=null){var icon=Surface(Box("Recovery icon",inner,.15f,.15f,.85f,.85f),sprite,Color.white);icon.type=Image.Type.Simple;icon.preserveAspect=true;icon.raycastTarget=false;}else{var symbol=Label("Recovery symbol",inner,closeOrder?"X":"?",0,0,1,1,40,TextAlignmentOptions.Center);symbol.color=Cream;}}}
/// <summary>
/// Looks for the sprite named "Chest_0" among the drop chest's animation frames, then among all
/// loaded sprites; the result may be null.
/// </summary>
private static Sprite ClosedChestSprite()=>PrefabsManager.Instance?.GetDropChest()?.GetComponent<SpriteAnimator>()?.GetSprites()?.FirstOrDefault(sprite=>sprite!=null&&sprite.name=="Chest_0")??Resources.FindObjectsOfTypeAll<Sprite>().FirstOrDefault(sprite=>sprite.name=="Chest_0");
/// <summary>
/// When no price can apply, a single reason replaces the price, checked in the order Already Paid,
/// No Complete Pool, No Payment Material. Otherwise the stock column shows the shortfall in amber,
/// e.g. owned 1 gives "In stock: 1 · need 2 more".
/// </summary>
private void PriceLine(RectTransform card,int owned){if(Exchange||pools.Count==0||material==null){var reason=Exchange?"Already Paid":pools.Count==0?"No Complete Pool":"No Payment Material";var cost=Label("Cost",card,reason,.09f,.036f,.91f,.092f,19,TextAlignmentOptions.Center);cost.color=Cream;return;}if(material.icon!=null){var icon=Surface(Box("Payment material",card,.07f,.038f,.155f,.092f),material.icon,Color.white);icon.type=Image.Type.Simple;icon.preserveAspect=true;icon.raycastTarget=false;}var label=Label("Cost",card,$"Pay {Price} {material.GetName()}",.167f,.035f,.52f,.092f,21);label.color=Cream;string stock=owned<Price?$"In stock: {owned} · need {Price-owned} more":$"In stock: {owned}";var count=Label("Stock",card,stock,.51f,.035f,.94f,.092f,21,TextAlignmentOptions.Right);count.color=owned<Price?(Color)new Color32(255,209,134,255):Cream;}
/// <summary>Rebuilds the visible desk.</summary>
private void Render(string focus=null){bool keyboard=page!=null&&PanelInput.HasKeyboardFocus(page);if(page!=null){page.gameObject.SetActive(false);UnityEngine.Object.Destroy(page.gameObject);}page=Box("Order desk",transform,.5f,.5f,.5f,.5f);page.sizeDelta=DeskSize;FitDesk();enteredFrame=Time.frameCount;
// missing means a paid order exists but no pool can replace it, which turns the right card into a
// close-order action. owned is read once per rebuild and feeds both the price line and the pay
// button's enabled state.
var selected=pools.Count==0?null:pools[index];bool missing=Exchange&&selected==null;string title=selected==null?"No Eligible Pool":selected.Title;var kingdom=selected!=null?selected.Kingdom:Races.Nothing;var items=selected?.Items??Array.Empty<Item>();int owned=Spendable();var heading=Label("Heading",page,reviewing?"Confirm Commission":"Caravan Commissions",.035f,.905f,.965f,.987f,40,TextAlignmentOptions.Center);heading.color=Cream;
heading.fontStyle=FontStyles.Bold;
// The old page is deactivated before Destroy because Unity destroys at the end of the frame, and
// it would otherwise still draw and take input. Review mode shows one centred card and two footers
// whose centres sit ±(230+16)/1328≈0.185 apart, leaving a 16-unit gap. Paying needs an exchange,
// or a material with at least Price units. When the confirm is disabled or closes the order, focus
// starts on Back.
string terms="Take one item today, or reserve one for the next item caravan.";if(Exchange){bool replacements=today.Any(item=>item!=null);terms=missing?replacements?"Choose a remaining paid item or close the order.":"No paid items or replacement pools are available.":replacements?"Choose a remaining paid item or review a replacement pool.":"Review a replacement pool at no extra cost.";}if(reviewing)terms=Exchange?missing?"Close this order without an item or a refund?":"Replace your paid order with these choices at no extra cost?":"Give up today's pick to reserve one of these items for the next item caravan?";var overview=Label("Terms",page,terms,.035f,.815f,.965f,.895f,25,TextAlignmentOptions.Center);overview.color=Cream;if(reviewing){var chosen=missing?ChoiceCard("Paid Choices","Current Order",Races.Nothing,today,.5f,out _,true,recoveryArt:RecoveryArt.PaidItems,nativeText:todayText):ChoiceCard("Reserved Choices",title,kingdom,items,.5f,out _,true);PriceLine((RectTransform)chosen.parent.parent,owned);float halfCost=(FooterSize.x+16)/(2*DeskSize.x);var confirm=missing?CancelFooter("Close Paid Order",.5f+halfCost,Pay):Footer(Exchange?"Exchange for Free":"Pay and Commission",.5f+halfCost,Pay,nativeButton,Exchange||material!=null&&owned>=Price,null);var back=BackButton(.5f-halfCost);Navigate(confirm,null,null,back,null);Navigate(back,null,null,null,confirm);FocusPanel(confirm.interactable&&!missing?confirm:back,keyboard);}else{var option=Exchange?Races.Nothing:Pool.VisitingKingdom(visit.Guest);var optionTitle=Exchange?"Current Order":Helper.Instance.GetKingdomTitle(option);float halfToday=(CardWidth+CardGap)/(2*DeskSize.x);ChoiceCard(Exchange?"Back to Delivery":"Today's Items",optionTitle,option,today,.5f-halfToday,out var immediate,false,ReturnToItems,todayText,recoveryArt:Exchange?RecoveryArt.PaidItems:RecoveryArt.None);
// The two cards sit at 0.5±304/1328, 24 units apart. horizontal is the review card when it is
// usable, otherwise today's card, and serves as the landing spot for moving down from the arrows
// and up from Back. Focus goes to the control named by focus if it is present and interactable, so
// cycling keeps focus on the pressed arrow.
bool canCycle=pools.Count>1;var future=ChoiceCard(missing?"Close Paid Order":"Review Order",title,kingdom,items,.5f+halfToday,out var review,true,()=>{reviewing=true;Render();},null,Exchange||selected!=null,missing?RecoveryArt.CloseOrder:RecoveryArt.None);PriceLine((RectTransform)future.parent.parent,owned);Button previous=null,next=null;if(canCycle){previous=Arrow(future,"Previous Pool","Less",-1);next=Arrow(future,"Next Pool","More",1);}var back=BackButton(.5f);var horizontal=review.interactable?review:immediate;Navigate(immediate,null,back,null,review);Navigate(review,next,back,immediate,null);Navigate(previous,null,horizontal,immediate,next);Navigate(next,null,horizontal,previous,null);Navigate(back,horizontal,null,immediate,review);var preferred=new[]{previous,next,immediate,review,back}.FirstOrDefault(button=>button!=null&&button.interactable&&button.name==focus);FocusPanel(preferred??horizontal,keyboard);}}
/// <summary>
/// Arrows sit at both ends of the header strip passed in. Without the game's arrow template a text
/// plate with "&lt;" or "&gt;" is used. The clone's onClick is replaced so none of the template's
/// listeners come along, and its focus rim reaches a sixth of the width and an eighth of the height
/// past each side.
/// </summary>
private Button Arrow(RectTransform parent,string name,string nativeName,int step){float left=step<0?.015f:.867f;var rect=Box(name,parent,left,.1f,left+.118f,.9f);var native=arrowTemplate?.Find(nativeName)?.GetComponent<Button>();if(native==null)return PlateControl(name,step<0?"<":">",rect,()=>Cycle(step),nativeButton);var arrow=UnityEngine.Object.Instantiate(native,rect,false);var arrowRect=(RectTransform)arrow.transform;arrowRect.name=name;arrowRect.anchorMin=arrowRect.anchorMax=arrowRect.pivot=new Vector2(.5f,.5f);arrowRect.sizeDelta=new Vector2(26,32);arrowRect.anchoredPosition=Vector2.zero;arrow.onClick=new Button.ButtonClickedEvent();BindControl(arrowRect,arrow,()=>Cycle(step),true);var rim=ChoiceFrame.ArrowRim(step<0);if(rim!=null&&arrow.targetGraphic is Image body){var image=Surface(Box("Arrow focus edge",body.rectTransform,-.16666667f,-.125f,1.16666663f,1.125f),rim,Color.white);image.type=Image.Type.Simple;image.raycastTarget=false;arrow.GetComponent<PanelInput>().SetRim(image,false);}return arrow;}
/// <summary>
/// Adding pools.Count before the modulo keeps the index non-negative: with 3 pools, stepping back
/// from 0 gives (0-1+3)%3=2. Without an explicit focus, the arrow for the direction keeps focus.
/// </summary>
private Button BackButton(float center)=>CancelFooter(reviewing?"Back to Pool":"Back",center,Back,"Back");private Button CancelFooter(string name,float center,Action click,string caption=null){var button=Footer(name,center,click,backTemplate,true,caption);if(button.image?.sprite?.name=="UI_23")button.image.color=new Color32(164,184,255,255);return button;}private void Cycle(int step,string focus=null){index=(index+step+pools.Count)%pools.Count;Render(focus??(step<0?"Previous Pool":"Next Pool"));}
private Button Footer(string name,float center,Action click,Button template,bool enabled=true,string caption=null){
// A zero-size point anchor at the given horizontal centre, sized to FooterSize, holds either the
// clone or the fallback plate.
var frame=Box("Footer slot",page,center,.036f,center,.036f);frame.sizeDelta=FooterSize;
// Prompt icons are switched off, and the LocalizeStringEvent is disabled so localization does not
// overwrite the caption set here.
if(template==null)return PlateControl(name,caption??name,frame,click,nativeButton,enabled,FooterEdgeScale);var button=UnityEngine.Object.Instantiate(template,frame,false);var rect=(RectTransform)button.transform;rect.name=name;rect.anchorMin=rect.anchorMax=rect.pivot=new Vector2(.5f,.5f);rect.anchoredPosition=Vector2.zero;rect.sizeDelta=FooterSize;foreach(var prompt in rect.GetComponentsInChildren<UIButtonPrompt>(true))prompt.enabled=false;var text=rect.Find("Text")?.GetComponent<TMP_Text>();if(text!=null){if(text.GetComponent<LocalizeStringEvent>()is{}localize)localize.enabled=false;text.gameObject.SetActive(true);text.text=caption??name;text.enableAutoSizing=true;text.fontSizeMin=14;text.fontSizeMax=20;}
// SetActive(true) makes sure the clone shows even when the template object was inactive.
button.onClick=new Button.ButtonClickedEvent();BindControl(rect,button,click,enabled);ApplyPlateEdge(button,FooterEdgeScale);button.gameObject.SetActive(true);return button;}
/// <summary>
/// Face sprite and colour come from the template or nativeButton, falling back to Parchment.
/// Colours and sprite states are copied, but an Animation transition is not. Caption text is cream
/// only on the dark Cancel template and ink on the others.
/// </summary>
private Button PlateControl(string name,string caption,RectTransform rect,Action click,Button template,bool enabled=true,float edgeScale=1){rect.name=name;var source=template??nativeButton;var sourceImage=source?.targetGraphic as Image;var image=Surface(rect,sourceImage?.sprite,sourceImage!=null?sourceImage.color:Parchment);if(sourceImage!=null)image.pixelsPerUnitMultiplier=sourceImage.pixelsPerUnitMultiplier;var button=AddControl(rect,image,click,enabled);if(template!=null){button.colors=template.colors;button.spriteState=template.spriteState;if(template.transition!=Selectable.Transition.Animation)button.transition=template.transition;}if(caption.Length>0)Label("Label",rect,caption,.035f,.04f,.965f,.96f,23,TextAlignmentOptions.Center).color=template!=null&&template==backTemplate?Cream:Ink;ApplyPlateEdge(button,edgeScale);return button;}
/// <summary>
/// Only sprite-swap buttons with an Image face and a nine-sliced selected sprite are changed;
/// anything else keeps its normal swap.
/// </summary>
private static void ApplyPlateEdge(Button button,float edgeScale){if(button.transition!=Selectable.Transition.SpriteSwap||button.targetGraphic is not Image image)return;var states=button.spriteState;var focus=states.selectedSprite;if(focus==null||focus.border==Vector4.zero)return;
// A larger pixels-per-unit multiplier draws thinner sliced borders (footers use 3). Selection no
// longer swaps the face; instead the selected sprite is drawn as a hollow outline over it and
// handed to PanelInput, with the same multiplier so both edges match.
image.pixelsPerUnitMultiplier*=edgeScale;states.selectedSprite=image.sprite;button.spriteState=states;var rim=Surface(Box("Button focus edge",image.rectTransform,0,0,1,1),focus,Color.white);rim.fillCenter=false;rim.pixelsPerUnitMultiplier=image.pixelsPerUnitMultiplier;rim.raycastTarget=false;button.GetComponent<PanelInput>().SetRim(rim,false);}
/// <summary>
/// Ringed cards drop the colour transition, so a disabled card is greyed once here by hand.
/// </summary>
private Button AddControl(RectTransform rect,Image face,Action click,bool enabled,Sprite ring=null){var button=rect.gameObject.AddComponent<Button>();button.targetGraphic=face;if(ring!=null){button.transition=Selectable.Transition.None;if(!enabled)face.color=new Color(.72f,.72f,.72f);}
// The selection rim extends 4 units beyond the card on every side.
BindControl(rect,button,click,enabled);if(ring!=null){var focus=Surface(Box("Selection rim",rect,0,0,1,1),ring,Color.white);focus.type=Image.Type.Simple;focus.raycastTarget=false;focus.rectTransform.offsetMin=new Vector2(-4,-4);focus.rectTransform.offsetMax=new Vector2(4,4);rect.GetComponent<PanelInput>().SetRim(focus,true);}
// Each click is checked again at call time: the button must still be interactable, the frame must
// not be the one the desk was built on, and the visit must still be available.
return button;}private void BindControl(RectTransform rect,Button button,Action click,bool enabled){button.interactable=enabled;button.onClick.AddListener(()=>{if(button.IsInteractable()&&Time.frameCount!=enteredFrame&&visit.Available)click();});rect.gameObject.AddComponent<PanelInput>().Owner=this;}
/// <summary>
/// Null or disabled neighbours become null links, so navigation stops there instead of entering an
/// unusable control.
/// </summary>
private static void Navigate(Button button,Button up,Button down,Button left,Button right){if(button==null)return;button.navigation=new Navigation{mode=Navigation.Mode.Explicit,selectOnUp=up!=null&&up.interactable?up:null,selectOnDown=down!=null&&down.interactable?down:null,selectOnLeft=left!=null&&left.interactable?left:null,selectOnRight=right!=null&&right.interactable?right:null};}
private void FocusPanel(Button button,bool keepKeyboardFocus){panelSelection=button.gameObject;Focus(panelSelection);if(keepKeyboardFocus)button.GetComponent<PanelInput>().RestoreKeyboardFocus();}
/// <summary>
/// Tells both GamepadManager and the EventSystem, so neither one's selection drifts from the other.
/// </summary>
internal static void Focus(GameObject target){GamepadManager.Instance.SetGameObjectToSelect(target,true);if(EventSystem.current!=null&&EventSystem.current.currentSelectedGameObject!=target)EventSystem.current.SetSelectedGameObject(target);}
/// <summary>
/// LastBackFrame is stamped even when the call is ignored on a rebuild frame. In review, Back only
/// leaves review; otherwise it closes the desk.
/// </summary>
internal void Back(){LastBackFrame=Time.frameCount;if(Time.frameCount==enteredFrame)return;if(reviewing){reviewing=false;Render();return;}Dismiss();}
/// <summary>
/// A pool is deliverable only if all its ids are still offered. Closing an order requires the book
/// to still hold the same array seen at open, Plugin.Missing, and a successful Finish. A new
/// commission re-reads the material and goes ahead only if its type and source are unchanged, with
/// Debit called from Place. On failure, pools are refetched, the index is clamped (index 4 with 2
/// pools becomes 1, none becomes 0), review is left and the desk rebuilt. On success, the resource
/// change is announced only when material was spent.
/// </summary>
private void Pay(){if(!visit.Available){Dismiss();return;}Pool selected=pools.Count==0?null:pools[index];bool deliverable=selected!=null&&selected.Ids.All(id=>OfferIds.Available(id,Pool.Identify));bool completed;if(Exchange)completed=selected==null?Plugin.Book.items==expectedOrder&&Plugin.Missing&&Plugin.Book.Finish(visit.Day,visit.Number,true):deliverable&&Plugin.Book.Exchange(visit.Day,visit.Number,expectedOrder,selected.Title,selected.Ids,Pool.Identify);else{var paidType=materialType;var paidSource=source;RefreshMaterial();completed=deliverable&&material!=null&&materialType==paidType&&paidSource==source&&Plugin.Book.Place(visit.Day,visit.Number,selected.Title,selected.Ids,Debit);}if(!completed){pools=Pool.Eligible(visit.Guest);index=Math.Min(index,Math.Max(0,pools.Count-1));reviewing=false;Render();return;}if(!Exchange)ResourceManager.Instance.ResourceAmountChanged(materialType);Dismiss();OverlayManager.Instance.Confirm();}
/// <summary>
/// The payment material is the player's own kingdom resource, kept in its storage building; material
/// is null, and nothing can pay, when that kingdom has no resource or the resource has no data.
/// </summary>
private void RefreshMaterial(){var type=Helper.Instance.GetKingdomResource(RaceManager.Instance.GetRace());material=type==ResourceType.Nothing?null:RaceManager.Instance.GetResourceData(type);materialType=material!=null?material.type:ResourceType.Nothing;source=material!=null?material.storage:default;}private int Spendable(){if(material==null)return 0;var building=CityManager.Instance.GetBuilding(source);if(building!=null)return CommissionPayment.Units(building.GetStorage().GetAllResourcePackets(),material.type).Length;return ResourceManager.Instance.GetStartingResourcesDictionary().TryGetValue(material.type,out var amount)?amount:0;}private bool Debit(){var resources=ResourceManager.Instance;var building=CityManager.Instance.GetBuilding(source);if(building!=null)return CommissionPayment.Take(CommissionPayment.Units(building.GetStorage().GetAllResourcePackets(),material.type),building.GetStorage(),id=>building.TakeResourcePacket(id,false),packet=>building.AddResourcePacket(packet,false));return CommissionPayment.TakeStarting(resources.GetStartingResourcesDictionary(),material.type);}
/// <summary>
/// The panel is dismissed first so the merchant screen's cards are enabled again before one of them
/// takes focus.
/// </summary>
private void ReturnToItems(){Dismiss();var button=merchant.GetComponentsInChildren<UICardItem>().Select(card=>card.GetCardButton()).FirstOrDefault(button=>button!=null&&button.isActiveAndEnabled&&button.IsInteractable());if(button!=null)Focus(button.gameObject);}
/// <summary>
/// The Plugin.Panel check makes repeated calls harmless. Canvas-group flags and child alphas are
/// restored, and groups added by Initialize are destroyed. The object is deactivated before
/// deferred destruction, and focus returns to the Cancel button only if the merchant screen is
/// still current.
/// </summary>
internal void Dismiss(){if(Plugin.Panel!=this)return;Plugin.Panel=null;if(native!=null){native.interactable=oldInteractable;native.blocksRaycasts=oldRaycasts;if(addedGroup)UnityEngine.Object.Destroy(native);}foreach(var state in hidden)if(state.control!=null){state.control.alpha=state.alpha;if(state.added)UnityEngine.Object.Destroy(state.control);}gameObject.SetActive(false);var button=OwnsCurrentScreen?merchant.transform.Find("Panel/Buttons/Cancel/Button"):null;if(button!=null)Focus(button.gameObject);UnityEngine.Object.Destroy(gameObject);}}}
