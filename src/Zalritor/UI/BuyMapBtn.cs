using UnityEngine;
using UnityEngine.UI;

namespace Zalritor.UI
{
    /// <summary>Buy button for a map-size purchase option; drives <see cref="BuyMapsPanel"/> on click.</summary>
    public class BuyMapBtn : MonoBehaviour
    {
        Text priceTxt;
        public int size;
        public int price;
        public string sizeDesc = "Acres";
        bool isOwned;
        bool canAfford;
        Button btn;

        void OnEnable()
        {
            // The click listener is added only once, so re-enabling the button does not stack
            // handlers.
            if (!btn)
            {
                btn = GetComponent<Button>();
                btn.onClick.AddListener(delegate { doClick(); });
            }
            updateBtn();
        }

        /// <summary>Refreshes ownership/affordability state and the button's label and interactability.</summary>
        void updateBtn()
        {
            // A zero price counts as owned regardless of ClientData.
            if (price == 0)
            {
                isOwned = true;
            }
            else
            {
                isOwned = ClientData.s.isOwned(size);
            }

            priceTxt = transform.GetChild(0).GetComponent<Text>();
            canAfford = price <= ClientData.s.Bucks;
            // The button is clickable when the map is owned or affordable.
            btn.interactable = canAfford || isOwned;
            // The disabled colour is grey while the button is clickable and red otherwise.
            GetComponent<ButtonTextPointer>().disabledClr = btn.interactable ? Color.grey : Color.red;
            string priceString = "$" + price.Commas();
            // Owned maps show no price, only the size line, for example "10 Acres".
            if (isOwned) { priceString = ""; }
            priceTxt.text = size.ToString() + " " + sizeDesc + "\n" + priceString;
        }

        /// <summary>Selects this map; purchases it if unowned and affordable, else goes straight to the map scene.</summary>
        public void doClick()
        {
            // Integer division: a size of 10 chooses map 2, and a size of 7 chooses map 1.
            ClientData.s.chooseMap(size / 5);

            if (!isOwned && canAfford)
            {
                BuyMapsPanel.s.purchase(price, size);
                // Refreshes the button so the label and isOwned reflect the new purchase.
                updateBtn();
            }
            else
            {
                // Otherwise the map scene loads without charging.
                BuyMapsPanel.s.hide();
                LoadScene.s.loadSceneName(BuyMapsPanel.s.mapSceneName);
            }
        }
    }
}
