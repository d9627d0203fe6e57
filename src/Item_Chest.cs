/*
 * Opens a chest once when its BeOperational fires, spawning one random prefab from outPutObj.
 * DoOption stops early if the chest is already open; otherwise it consumes a use and calls
 * OpenChest, which sets isOpen before calling CreateOutPut. The spawned item is placed three units
 * below the chest, registered with the map's chest list and drop container when a map exists, and
 * given a launch velocity. A chest with a LiveObject gets its health zeroed instead of a sprite
 * swap. OpenedAnimationFlow is a coroutine that plays an effect, waits, fades the sprite through a
 * MaterialPropertyBlock over one second, and then destroys the chest.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Rendering.Universal;

public class Item_Chest : MonoBehaviour
{
    [Tooltip("物品名称")]public int itemName;
    [Tooltip("输入管理器")]public GameInput PlayerInput;
    [Tooltip("关联操作脚本")]public BeOperational optionScr;
    [Tooltip("操作特效")]public GameObject opEffect;
    [Tooltip("品质特效")]public GameObject qualityEffect;

    [Header("状态设定")]
    [Tooltip("是否操作")]public bool isOperated;
    [Tooltip("是否打开")]public bool isOpen;

    [Header("开启后效果")]
    public SpriteRenderer chestRenderer;
    public Sprite openedSprite;
    private MaterialPropertyBlock propBlock;

    [Tooltip("操作音效")]public AudioClip audioClip;

    [Header("物品池")]
    [Tooltip("产出物品")] public GameObject[] outPutObj;
    #region SHADER参数

    /// <summary>
    /// The static IDs are looked up once, so the per-frame fade avoids string-based property
    /// lookups.
    /// </summary>
    private static readonly int FadeAmountID = Shader.PropertyToID("_FadeAmount");
    private static readonly int FadeOnID = Shader.PropertyToID("_FadeOn");
    private static readonly int HitEffectOnID = Shader.PropertyToID("_HitEffectOn");
    private static readonly int HitEffectBlendID = Shader.PropertyToID("_HitEffectBlend");

    #endregion
    void Awake()
    {
        // This overwrites any BeOperational assigned in the Inspector with the one on this object.
        optionScr = GetComponent<BeOperational>();
        propBlock = new MaterialPropertyBlock();

        if (chestRenderer == null)
        {
            chestRenderer = GetComponent<SpriteRenderer>();
        }
    }

    void OnEnable()
    {
        if (optionScr != null)
        {
            
            optionScr.onOption += DoOption;
        }

        // The quality highlight shows while the chest is closed, and DoOption hides it after
        // opening.
        if (qualityEffect)
        {
            qualityEffect.SetActive(true);
        }
    }
    void OnDisable()
    {
        if (optionScr != null)
        {
            
            optionScr.onOption -= DoOption;
        }
    }

    public void DoOption()
    {
        // Together with the check in OpenChest, this guard limits spawning and useNum decrements
        // to one per chest.
        if (isOpen)
        {
            return;
        }
        isOperated = true;
        //执行开启后效果
        optionScr.useNum -= 1;
        OpenChest();
        LiveObject live;
        // Only a chest without a LiveObject swaps to the opened sprite here. Positive health is
        // set to 0 so that LiveObject's own handling takes over.
        if (TryGetComponent<LiveObject>(out live))
        {
            if (live.healthReal > 0)
            {
                live.healthReal = 0;
            }
        }
        else if (openedSprite != null)
        {
            chestRenderer.sprite = openedSprite;
        }
        if (audioClip)
        {
            AudioManager.Instance.PlaySFXAtPosition(audioClip, transform.position, 1f);
        }
        if (qualityEffect)
        {
            qualityEffect.SetActive(false);
        }
    }

    private IEnumerator OpenedAnimationFlow()
    {
        if (opEffect)
        {
            GameObject effectInstance = ObjectPoolManager.Instance.GetObject(opEffect, this.transform.position, Quaternion.identity);
            if (effectInstance)
            {
                effectInstance.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
            }
        }

        if (GetComponent<Animator>())
        {
            GetComponent<Animator>().enabled = false;
        }

        if (openedSprite != null)
        {
            chestRenderer.sprite = openedSprite;
        }


        // The opened sprite and effect stay visible for 0.6 s before the fade starts.
        yield return new WaitForSeconds(0.6f); 
        float elapsed = 0f;
        float duration = 1f;

        
        // Reading the block first keeps any properties already set on the renderer, and the flags
        // are switched on once before the loop.
        chestRenderer.GetPropertyBlock(propBlock);
        propBlock.SetFloat(HitEffectOnID, 1f);
        propBlock.SetFloat(HitEffectBlendID, 1f);
        propBlock.SetFloat(FadeOnID, 1f);

        
        // FadeAmount follows elapsed / duration, for example 0.5 after half a second. Because
        // elapsed can overshoot, the last frame may write a value slightly above 1.
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float progress = elapsed / duration;

            propBlock.SetFloat(FadeAmountID, progress);
            chestRenderer.SetPropertyBlock(propBlock);

            yield return null;
        }

        
        Destroy(this.gameObject);
    }
    private void CreateOutPut()
    {
        if (outPutObj == null || outPutObj.Length == 0)
        {
            Debug.LogWarning("宝箱物品池 outPutObj 为空，请在 Inspector 面板中添加预制体。");
            return;
        }

        
        // The int overload excludes the max, so with three entries the index is 0, 1 or 2, each
        // equally likely.
        int obj = Random.Range(0, outPutObj.Length);
        GameObject go = outPutObj[obj];

        // An empty slot in the pool spawns nothing and also skips the reward-point increment
        // below.
        if (go == null)
        {
            return;
        }
        Vector3 spawnPos = transform.position + new Vector3(0, -3, 0); 

        
        // The float overload includes both ends; the X value is scaled by vectorX1, while the
        // height value is used directly as the upward velocity.
        float outputX = Random.Range(-8f, 8f);
        float outputHeight = Random.Range(30f, 40f);
        GameObject gun = Instantiate(go, spawnPos, transform.rotation);
        // Without a map script, the item is neither recorded in inGameChest nor parented under
        // dropThings.
        if (GlobalSettings.GamePlaySettings.mapScr != null)
        {
            //记录英雄掉落物品
            GlobalSettings.GamePlaySettings.mapScr.enemyPutter.inGameChest.Add(gun);
            gun.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.dropThings.transform);
        }

        Item_ChestOutPut outpt;
        if (gun.TryGetComponent<Item_ChestOutPut>(out outpt))
        {
            outpt.XVelocity       = outputX * GlobalSettings.GamePlaySettings.vectorX1;
            outpt.heightVelocity  = outputHeight;
        }
        DropPackage drop;
        if (gun.TryGetComponent<DropPackage>(out drop))
        {
            drop.InitAndDrop();
        }
        // The point counter rises once per item actually spawned, and then the change is
        // announced.
        GlobalSettings.GamePlaySettings.inGameEvents.rPointSave += 1;
        GlobalSettings.GamePlaySettings.inGameEvents.SayRPointChange();
    }

    private void OpenChest()
    {
        if (isOpen==false)
        {
            isOpen = true;
            CreateOutPut();
        }
    }
}
