/*
 * A shop relic lying in the world. When a Player-tagged collider enters its trigger, it stores
 * that character and shows a floating prompt, and pressing E while in range buys the relic. A
 * purchase deducts coins, adds the relic to the buyer's Basic_RelicInventory (which also grants
 * the buff) and destroys this object. Too few coins shows a red message instead.
 */
using UnityEngine;
using TMPro; // 如果用TMP显示价格

public class WorldRelic : MonoBehaviour
{
    public RelicData data;
    public TextMeshPro priceText;

    private bool canInteract;
    private Basic_CharactorController playerInRange;

    void Start()
    {
        if (priceText != null) priceText.text = data.price + " G";
    }

    void OnTriggerEnter2D(Collider2D other)
    {
        if (other.CompareTag("Player"))
        {
            playerInRange = other.GetComponent<Basic_CharactorController>();
            canInteract = true;
            GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.FlowText(GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.slowText, gameObject, Color.white, "按E购买 " + data.relicName, 35);
        }
    }

    void OnTriggerExit2D(Collider2D other)
    {
        if (other.CompareTag("Player"))
        {
            canInteract = false;
            playerInRange = null;
        }
    }

    void Update()
    {
        if (canInteract && Input.GetKeyDown(KeyCode.E))
        {
            TryBuy();
        }
    }

    void TryBuy()
    {
        // Coins equal to the price are enough. With 30 coins against a price of 50, the coins stay
        // unchanged and only the message is shown.
        if (playerInRange.backPackScr.coin >= data.price)
        {
            playerInRange.backPackScr.coin -= data.price;

            // 给予遗物
            Basic_RelicInventory inv = playerInRange.GetComponent<Basic_RelicInventory>();
            if (inv != null)
            {
                inv.AddRelic(data);
            }

            Destroy(gameObject); // 拿走后，地上的物体消失
        }
        else
        {
            GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.FlowText(GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.slowText, playerInRange.gameObject, Color.red, "金币不足！", 35);
        }
    }
}
