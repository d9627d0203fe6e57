/*
 * Turns an item drop into something a character can pick up through the BeOperational on the same
 * object. Awake registers this component as the BeOperational's optionCode and calls Initialize,
 * which copies the sprite and name ID from the ItemUse on itemPrefab. OnEnable hooks DoOption to
 * onOption, and DoOption plays the pickup sound and hands off to OnPickedUp. If the picker's
 * ItemManager accepts the prefab, the drop is destroyed; if it refuses, the drop swaps prefabs
 * with the selected slot, gets tossed near the picker and re-initializes to show the old item.
 */
using UnityEngine;

[RequireComponent(typeof(BeOperational))]
public class ItemContainer : MonoBehaviour
{
    [Header("核心数据")]
    [Tooltip("此掉落物代表的道具预制体。所有信息都将从此预制体中读取。")]
    public GameObject itemPrefab;
    [Tooltip("显示图片")]public Sprite spr;
    [Tooltip("精灵渲染器")] public SpriteRenderer spriteRenderer;
    [Tooltip("物品ID")] public int itemName;
    [Tooltip("物品说明")] public int itemInformation;

    [Tooltip("拾取音效")] public AudioClip acitonAudio;
    // --- 内部组件 ---
    protected BeOperational operationalScript;
    // --- 内部变量 ---
    protected ItemUse itemInfo; // 缓存itemPrefab上的ItemUse脚本
                                //-------------------------------------------------------------------
    public void ThrowItem(GameObject Gun, GameObject thepicker)
    {
        Vector3 spawnPos = thepicker.transform.position + new Vector3(0, -3, 0);


        // The int overload excludes the max, so the result is -4 to 3, and one value drives both
        // drift and spin: -2 gives XVelocity -2 times vectorX1 and rotateVelocity -160, while 0
        // gives neither.
        int randomValue = Random.Range(-4, 4);
        float randomFloat = Random.Range(2f, 2.5f);
        // Gun must carry Item_ChestOutPut, because the assignments below use the result without a
        // null check.
        Item_ChestOutPut gun = Gun.GetComponent<Item_ChestOutPut>();
        Gun.transform.position = spawnPos;
        gun.active = true;
        gun.XVelocity = randomValue * GlobalSettings.GamePlaySettings.vectorX1;
        gun.height = randomFloat;
        gun.rotateVelocity = randomValue * 80f;
    }
    void Awake()
    {
        // 获取本层脚本需要的组件
        operationalScript = GetComponent<BeOperational>();

        // !! 核心：将“执行委托”赋值给“接口行为”
        operationalScript.optionCode = this;

        // Awake时立即初始化一次
        Initialize();
    }

    /// <summary>
    /// Subscribing here and removing the handler in OnDisable keeps DoOption from running while the
    /// object is inactive and from being added twice after a re-enable.
    /// </summary>
    void OnEnable()
    {
        if (operationalScript != null)
        {
            operationalScript.onOption += DoOption;
        }
    }

    void OnDisable()
    {
        if (operationalScript != null)
        {
            operationalScript.onOption -= DoOption;
        }
    }

    public virtual void DoOption()
    {
        if (acitonAudio)
        {
            AudioManager.Instance.PlaySFXAtPosition(acitonAudio, transform.position, 1f);
        }

        // The picker is whatever BeOperational stored in oprator at the time of the interaction.
        OnPickedUp(operationalScript.oprator);

        
    }
    /// <summary>
    /// (公共方法) 读取prefab信息并刷新UI
    /// </summary>
    public void Initialize()
    {
        // A drop with no prefab, or with a prefab lacking ItemUse, is deactivated so it can never
        // be interacted with.
        if (itemPrefab == null)
        {
            Debug.LogError("ItemContainer的itemPrefab未设置！", this);
            gameObject.SetActive(false);
            return;
        }

        // 缓存itemPrefab上的ItemUse脚本
        itemInfo = itemPrefab.GetComponent<ItemUse>();
        if (itemInfo == null)
        {
            Debug.LogError($"指定的itemPrefab '{itemPrefab.name}' 上没有挂载ItemUse脚本！", this);
            gameObject.SetActive(false);
            return;
        }
        spr=itemInfo.itemSprite;
        itemName = itemInfo.nameID;
        // !! 核心：将名称传递给它自己身上的BeOperational脚本
        if (operationalScript != null)
        {
            operationalScript.itemName = itemInfo.nameID;
        }
        if (spriteRenderer != null)
        {
            spriteRenderer.sprite = itemInfo.itemSprite;
        }
    }

    //-----------------------------------------------------------------------
    void OnPickedUp(GameObject picker)
    {
        Debug.Log($"{picker}开始拾取");
        // 只与数据和逻辑交互
        Basic_CharactorController op = picker.GetComponent<Basic_CharactorController>();
        // A picker without a character controller or item manager is ignored, and the drop stays
        // in the scene.
        if (op == null)
        {
            return;
        }
        Debug.Log("1交互者判定成功");
        ItemManager im = op.itemManager;
        if (im == null)
        {
            return;
        }
        Debug.Log("1管理器判定成功");
        // 交互者现在应该和玩家的背包管理器交互
        if (im.AddItem(itemPrefab))
        {
            Debug.Log($"成功拾取 {itemPrefab.name} 到背包。");
            Destroy(gameObject);
        }
        else
        {
            // --- 核心替换逻辑 ---
            Debug.Log("背包已满，执行替换逻辑。");

            // 获取当前背包中选中的物品
            int selectedIndex = im.currentSelectedItemIndex;
            // A negative index means no slot is selected, so a full inventory refuses the item and
            // the drop stays.
            if (selectedIndex < 0)
            {
                Debug.LogWarning("背包已满但没有选中任何物品，无法执行替换。");
                return; // 如果没有选中任何物品，就什么都不做
            }

            // 1. 记录下要被替换掉的旧物品
            GameObject oldItem = im.items[selectedIndex];

            // 2. 将新物品放入背包的选中槽位
            im.items[selectedIndex] = itemPrefab;

            // 3. 在场景中生成旧物品，使其脱离
            Debug.Log($"将 {itemPrefab.name} 放入背包，丢出 {oldItem.name}。");

            // The same GameObject is reused as the discarded item: itemPrefab must change before
            // Initialize so the sprite and name switch to the old item, and ThrowItem moves it
            // below the picker.
            itemPrefab = oldItem;
            ThrowItem(gameObject, picker);
            Initialize();
        }
    }
}
