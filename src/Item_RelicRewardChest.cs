/*
 * A reward chest that opens once, when its BeOperational component raises onOption. It swaps in
 * the opened sprite, plays a sound, spawns a pooled effect under the map's VFX object and creates
 * the reward UI under the in-game reward root. The opener is handed to the UI's
 * DataTableStoreManager. The game is then paused with the cursor shown, input state is set by
 * which hero opened it, background music is set to 80 percent of AudioManager's bgmVolume and the
 * fight UI is hidden. Awake caches the component before OnEnable subscribes, because Unity runs
 * Awake first.
 */
using UnityEngine;

public class Item_RelicRewardChest : MonoBehaviour
{
    [Header("本地化与基础配置")]
    public int itemNameID = 100;

    [Header("UI 预制体")]
    [Tooltip("将 ChooseStore 的预制体拖入此处")]
    public GameObject rewardUIPrefab;

    private BeOperational optionScr;

    [Header("视觉与音效")]
    public SpriteRenderer spr;
    public Sprite openedSprite;
    public UnityEngine.AudioClip openAudio;
    public GameObject opEffect;

    // 状态锁
    private bool _isOpen = false;

    void OnEnable()
    {
        if (optionScr != null) optionScr.onOption += TriggerRewardFlow;
    }

    void OnDisable()
    {
        if (optionScr != null) optionScr.onOption -= TriggerRewardFlow;
    }

    void Awake()
    {
        optionScr = GetComponent<BeOperational>();
        if (optionScr != null)
        {
            optionScr.itemName = itemNameID;
        }

        if (spr == null) spr = GetComponent<SpriteRenderer>();
    }

    private void TriggerRewardFlow()
    {
        // _isOpen is set only after this check, so a chest with no reward prefab stays unopened
        // and can be triggered again.
        if (_isOpen || rewardUIPrefab == null) return;
        _isOpen = true;

        // 1. 更换箱子图片
        if (spr != null && openedSprite != null)
        {
            spr.sprite = openedSprite;
            Debug.Log("箱子图片已更换");
        }

        // 2. 播放音效
        if (openAudio)
        {
            AudioManager.Instance.PlaySFXAtPosition(openAudio, transform.position);
        }

        // 3. 生成开箱特效
        if (opEffect != null)
        {
            GameObject effectObj = ObjectPoolManager.Instance.GetObject(opEffect, transform.position, Quaternion.identity);
            if (effectObj != null)
            {
                if (GlobalSettings.GamePlaySettings.mapScr != null && GlobalSettings.GamePlaySettings.mapScr.VFX != null)
                {
                    effectObj.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
                }
                ParticleSystem particle = effectObj.GetComponent<ParticleSystem>();
                if (particle != null) particle.Play();
            }
        }

        // 需要先获取根节点 canvasForUI，然后实例化预制体并将其挂载到 canvasForUI 下
        RectTransform canvasRoot = GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.rewardUIRoot;

        if (canvasRoot != null)
        {
            canvasRoot.gameObject.SetActive(true); // 确保根画布是开启的
            GameObject ui = Object.Instantiate(rewardUIPrefab);
            //将开启者赋值
            ui.GetComponent<DataTableStoreManager>().openner = optionScr.oprator;

            // Passing false keeps the prefab's local layout values, so the UI is laid out relative
            // to the canvas root instead of keeping its world position.
            ui.transform.SetParent(canvasRoot.transform, false);
            ui.SetActive(true);
        }
        // 设置游戏暂停与光标
        GlobalSettings.GamePlaySettings.isPause = true;
        Cursor.visible = true;

        // 4. 禁用玩家输入
        if (optionScr.oprator == GlobalSettings.GamePlaySettings.mapScr.heroP1)
        {
            // The first flag is passed as true when heroP1 opened the chest, and the second when
            // heroP2 did. An opener that is neither hero leaves the input state untouched.
            GlobalSettings.GamePlaySettings.inGameEvents.SetPlayersInputState(true, false);
        }
        if (optionScr.oprator == GlobalSettings.GamePlaySettings.mapScr.heroP2)
        {
            GlobalSettings.GamePlaySettings.inGameEvents.SetPlayersInputState(false, true);
        }

        // 5. 调整音频
        AudioManager.Instance.SetBGMVolume(AudioManager.Instance.bgmVolume * 0.8f);

        // 6. 隐藏战斗 UI
        GlobalSettings.GamePlaySettings.inGameEvents.FightUI.SetActive(false);

        // Together with _isOpen, clearing the use count and canBeOption on the interaction
        // component leaves the chest spent after one opening.
        optionScr.useNum = 0;
        optionScr.canBeOption = false;

        // 9. 禁用箱子动画 (Animator)
        if (TryGetComponent<Animator>(out Animator anim))
        {
            anim.enabled = false;
        }
    }
}
