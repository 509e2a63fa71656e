/*
 * Shows information about clan chests. On show, it loads the default chest sprite and the
 * "Diamond_Chest" sprite asynchronously into its two images. The continue button hides the modal
 * through the screen controller.
 */
using UnityEngine;
using UnityEngine.UI;
using JALMELIO;
using JALMELIO.UI;

public class ClanChestInfoModalController : KrakenModalController
{
    public Image monsterChestImage;
    public Image clanChestImage;
    public override void OnShow()
    {
        // Forward to parent
        base.OnShow();

        // Load monster chest icon
        AssetStore.Instance.GetDefaultChestSprite(this, (chestSprite) =>
        {
            this.monsterChestImage.sprite = chestSprite;
        }, null);

        // Load clan chest icon
        AssetStore.Instance.GetChestSpriteAsync(this, "Diamond_Chest", (chestSprite) =>
        {
            this.clanChestImage.sprite = chestSprite;
        }, null);
    }

    public void OnContinueButtonClicked()
    {
        KrakenScreenController.Instance.HideModal<ClanChestInfoModalController>();
    }
}
