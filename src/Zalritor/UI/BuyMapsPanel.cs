/*
 * Shows the player's bucks and net worth, and carries out a map purchase. The purchase takes the
 * price from ClientData, records the map as owned, shows the confirmation panel as a modal for one
 * second, and then loads the map scene. Buttons reach the panel through the static s field. The
 * open modal scope is kept in a field so that the one-second coroutine, hide() and OnDisable can
 * all close it, and repeat closes do nothing.
 */
using System.Collections;
using Zalritor.UI.Modal;
using UnityEngine;
using UnityEngine.UI;

namespace Zalritor.UI
{
    /// <summary>Buy Maps screen: net-worth/bucks display plus purchase-confirmation modal.</summary>
    public class BuyMapsPanel : MonoBehaviour
    {
        public Text playerBucksTxt;
        public Text playerNetWorthTxt;
        public string mapSceneName = "Farm";
        public string purchaseCommodityName = "Acre";
        public GameObject purchasedPanel;

        /// <summary>
        /// This stays unset until Start runs, so a BuyMapBtn click before then has no panel to
        /// call.
        /// </summary>
        public static BuyMapsPanel s;
        UiModalScope purchasedModalScope;

        void Start()
        {
            s = this;
            updateBucks();
        }

        /// <summary>Refreshes the bucks and net-worth labels from <see cref="ClientData"/>.</summary>
        public void updateBucks()
        {
            playerBucksTxt.text = "You have $" + global::mgExtensions.Commas(ClientData.s.Bucks);
            playerNetWorthTxt.text = "_Net Worth_\n$" + global::mgExtensions.Commas(ClientData.s.netWorth);
        }

        /// <summary>Spends bucks, records ownership, and confirms with the purchased modal before loading.</summary>
        public void purchase(int price, int amount)
        {
            // Bucks is reduced without a balance check here. BuyMapBtn only calls this method when
            // price <= Bucks.
            ClientData.s.Bucks -= price;
            ClientData.s.ownMap(amount);
            StartCoroutine(showPurchaseAndLoadScene(amount));
        }

        IEnumerator showPurchaseAndLoadScene(int amount)
        {
            showPurchased(amount);
            // WaitForSeconds uses scaled time, so the scene load waits as long as Time.timeScale
            // is 0.
            yield return new WaitForSeconds(1f);
            ClosePurchasedModal();
            LoadScene.s.loadSceneName(mapSceneName);
        }

        /// <summary>Hides the list and shows the purchase-confirmation panel.</summary>
        public void showPurchased(int amount)
        {
            // hide() runs first, which closes any earlier modal and hides the children of this
            // transform. The panel is switched on afterwards, so this order matters if
            // purchasedPanel is one of those children.
            hide();
            purchasedPanel.SetActive(true);
            // For example, amount 10 with the default commodity name gives "You Purchased\n10
            // Acres!".
            purchasedPanel.GetComponentInChildren<Text>().text = "You Purchased\n" + amount.ToString() + " " + purchaseCommodityName  + "s!";
            OpenPurchasedModal();
        }

        /// <summary>Hides all children of the shared panel.</summary>
        public void hide()
        {
            ClosePurchasedModal();
            global::mgExtensions.HideChildren(transform);
        }

        void OpenPurchasedModal()
        {
            purchasedModalScope = UiModalScope.Open(
                purchasedPanel,
                UiModalScope.FindUnderlyingCanvasGroups(purchasedPanel),
                null,
                false);
        }

        void ClosePurchasedModal()
        {
            if (purchasedModalScope == null) { return; }
            // The scope is dropped only when Close succeeds or it already reports closed.
            // Otherwise it is kept so a later call can try again.
            if (purchasedModalScope.Close() || purchasedModalScope.IsClosed)
            {
                purchasedModalScope = null;
            }
        }

        void OnDisable()
        {
            // Closing here keeps the modal from staying open after the panel is disabled.
            ClosePurchasedModal();
        }
    }
}
