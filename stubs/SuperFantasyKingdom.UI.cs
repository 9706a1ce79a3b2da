// Stand-in for the game's SuperFantasyKingdom.UI namespace: the overlay manager, the merchant
// overlay with its item cards, and the small UI types these use. The merchant's prefab (panel,
// header, text, buttons, card template) is built in code in the plainest working form; nothing is
// drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SuperFantasyKingdom.UI
{
    public class UIEffectKeywordDictionary : ScriptableObject { }
    public class UIButtonPrompt : MonoBehaviour { }
    public class UIOverlayBase : MonoBehaviour { }

    public class UICard : MonoBehaviour
    {
        private bool m_CanBeClicked;
        protected void SetClickable(bool value) => m_CanBeClicked = value;
        public bool CanBeClicked() => m_CanBeClicked;
    }

    public class UICardItem : UICard
    {
        private string m_ItemIdentifier;
        private TextMeshProUGUI title;
        private TextMeshProUGUI description;
        private TextMeshProUGUI price;
        private Button button;

        internal static GameObject CreateTemplate()
        {
            var root = new GameObject("Item Card", typeof(RectTransform));
            var card = root.AddComponent<UICardItem>();
            card.button = root.AddComponent<Button>();
            card.button.targetGraphic = root.AddComponent<Image>();
            card.title = UIOverlayMerchant.Text("Title", root.transform);
            card.description = UIOverlayMerchant.Text("Description", root.transform);
            card.price = UIOverlayMerchant.Text("Price", root.transform);
            return root;
        }

        /// <summary>Shows the item; a click runs onClick, and only a clickable card may be selected.</summary>
        public void Init(Item item, UIEffectKeywordDictionary keywords, bool canBeClicked, Action onClick, bool showPrice, bool animate)
        {
            m_ItemIdentifier = item.GetIdentifier();
            title.text = item.GetTitle();
            description.text = item.GetDescription();
            price.gameObject.SetActive(showPrice);
            SetClickable(canBeClicked);
            if (onClick != null) button.onClick.AddListener(() => onClick());
        }
        internal void SetPrice(string text) => price.text = text;
        public Button GetCardButton() => button;

        /// <summary>Picks the card: the merchant it sits on buys it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Select()
        {
            if (!CanBeClicked()) return;
            GetComponentInParent<UIOverlayMerchant>()?.Buy(this);
        }
    }

    public class UIOverlayMerchant : UIOverlayBase
    {
        private Action<int, ResourceAmount[]> m_Callback;
        private Action<UIOverlayMerchant> m_CallbackCancel;
        private GameObject itemCard;
        private UIEffectKeywordDictionary keywordDictionary;
        private TextMeshProUGUI header;
        private TextMeshProUGUI text;
        private TextMeshProUGUI cancelText;
        private UICard m_Selected;
        private readonly List<(UICardItem card, ResourceAmount[] costs)> m_Cards = new List<(UICardItem, ResourceAmount[])>();

        internal static TextMeshProUGUI Text(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go.AddComponent<TextMeshProUGUI>();
        }
        private static Transform Child(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go.transform;
        }
        private static Button MakeButton(string holder, Transform buttons, string caption, TextMeshProUGUI[] label)
        {
            var slot = Child("Button", Child(holder, buttons));
            var button = slot.gameObject.AddComponent<Button>();
            button.targetGraphic = slot.gameObject.AddComponent<Image>();
            label[0] = Text("Text", slot);
            label[0].text = caption;
            Child("Prompt", slot).gameObject.AddComponent<UIButtonPrompt>();
            return button;
        }

        /// <summary>The game's merchant prefab: Image, Panel/Header, Panel/Text, Panel/Selection and Panel/Buttons.</summary>
        internal static UIOverlayMerchant Create(Transform parent)
        {
            var root = new GameObject("UIOverlayMerchant", typeof(RectTransform));
            root.transform.SetParent(parent, false);
            var merchant = root.AddComponent<UIOverlayMerchant>();
            Child("Image", root.transform).gameObject.AddComponent<Image>();
            var panel = Child("Panel", root.transform);
            merchant.header = Text("Header", panel);
            merchant.text = Text("Text", panel);
            Child("Selection", panel);
            var buttons = Child("Buttons", panel);
            var label = new TextMeshProUGUI[1];
            MakeButton("Minimize", buttons, "Minimize", label);
            MakeButton("Cancel", buttons, "Leave", label).onClick.AddListener(merchant.Cancel);
            merchant.cancelText = label[0];
            merchant.itemCard = UICardItem.CreateTemplate();
            merchant.keywordDictionary = new UIEffectKeywordDictionary();
            return merchant;
        }

        /// <summary>Empties the screen and sets what buying and leaving call back.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Init(Action<int, ResourceAmount[]> callback, Action<UIOverlayMerchant> callbackCancel)
        {
            m_Callback = callback;
            m_CallbackCancel = callbackCancel;
            m_Selected = null;
            m_Cards.Clear();
            foreach (Transform card in GetSelection()) Destroy(card.gameObject);
            header.text = "Caravan";
            text.text = "Choose one item.";
            cancelText.text = "Leave";
        }

        /// <summary>Adds a card for the item at its price; a card the player cannot afford can't be clicked.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public GameObject AddItem(Item item, ResourceAmount[] costs)
        {
            var card = Instantiate(itemCard, GetSelection()).GetComponent<UICardItem>();
            card.Init(item, keywordDictionary, ResourceManager.Instance.CanAfford(costs), card.Select, true, true);
            card.SetPrice(string.Join(" + ", (costs ?? Array.Empty<ResourceAmount>()).Select(c => $"{c.amount} {c.type}")));
            card.GetCardButton().onClick.AddListener(() => Select(card));
            m_Cards.Add((card, costs));
            return card.gameObject;
        }

        internal void Buy(UICardItem card)
        {
            var index = m_Cards.FindIndex(entry => entry.card == card);
            if (index < 0) return;
            m_Callback?.Invoke(index, m_Cards[index].costs);
            OverlayManager.Instance.Confirm();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Cancel()
        {
            if (m_CallbackCancel != null) m_CallbackCancel(this);
            else OverlayManager.Instance.Cancel(false);
        }

        public void SetHeaderText(string value) => header.text = value;
        public void SetText(string value) => text.text = value;
        public void SetCancel(string label, Action<UIOverlayMerchant> callback, bool hidden)
        {
            cancelText.text = label;
            m_CallbackCancel = callback;
            cancelText.transform.parent.gameObject.SetActive(!hidden);
        }
        public string GetHeaderText() => header.text;
        public string GetText() => text.text;
        public string GetCancelText() => cancelText.text;
        private Transform GetSelection() => transform.Find("Panel/Selection");
        private void Select(UICard card) => m_Selected = card;
    }

    public class OverlayManager : MonoBehaviour
    {
        public static OverlayManager Instance { get; private set; }
        private UIOverlayBase m_CurrentlyOpen;
        private UIOverlayBase m_Backup;
        private UIOverlayMerchant m_Merchant;

        private void Awake()
        {
            Instance = this;
            m_Merchant = UIOverlayMerchant.Create(transform);
            m_Merchant.gameObject.SetActive(false);
        }
        public bool IsOpen() => m_CurrentlyOpen != null;
        public bool HasMinimizedOverlay() => m_Backup != null;
        public UIOverlayMerchant GetMerchant() => m_Merchant;
        public void Open(UIOverlayBase overlay)
        {
            if (m_CurrentlyOpen != null && m_CurrentlyOpen != overlay) Close();
            m_CurrentlyOpen = overlay;
            overlay.gameObject.SetActive(true);
        }
        /// <summary>Closes the open overlay; Back presses pass force false.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Cancel(bool force) => Close();
        public void Confirm() => Close();
        private void Close()
        {
            if (m_CurrentlyOpen == null) return;
            m_CurrentlyOpen.gameObject.SetActive(false);
            m_CurrentlyOpen = null;
        }
    }
}
