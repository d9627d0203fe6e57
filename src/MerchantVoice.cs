/*
 * Plays merchant voice lines loaded through Addressables in response to the MerchantController's
 * events, plus an intro line after a delay. Each line is picked at random from a name array and
 * loaded under a language-dependent path with a fallback. It is played through AudioManager, and
 * its handle is released once the source stops playing that clip. currentPlayingVoiceSource tracks
 * the active line, so a new line either interrupts it or is dropped, depending on canInterrupt.
 * isDestroyed keeps a load that finishes after disable from playing.
 */
using UnityEngine;
using UnityEngine.ResourceManagement.AsyncOperations;
using System.Collections;
using System.Threading.Tasks;
using UnityEngine.AddressableAssets;

public class MerchantVoice : MonoBehaviour
{
    [Header("核心设置")] [Tooltip("如果勾选，新的语音可以打断上一句（立即播放）。如果不勾选，则会等待上一句播放完毕。")]
    public bool canInterrupt = false;

    [Tooltip("商人核心逻辑脚本")] public MerchantController merchantController;

    [Header("语音库 (使用音频基础文件名)")] [Tooltip("开场时播放的语音文件名列表")]
    public string[] openingLineAudioBaseNames;

    [Tooltip("成功购买时播放的语音文件名列表")] public string[] purchaseSuccessAudioBaseNames;
    [Tooltip("购买失败（没钱）时播放的语音文件名列表")] public string[] purchaseFailAudioBaseNames;
    [Tooltip("商人离开时播放的语音文件名列表")] public string[] departureAudioBaseNames;

    [Tooltip("开场白延迟播放的秒数")]
    public float introDelay = 2.0f;

    private AudioSource currentPlayingVoiceSource;
    /// <summary>
    /// Set on disable or destroy and cleared on enable. It is checked after the intro delay and
    /// both before and after loading.
    /// </summary>
    private bool isDestroyed = false;

    private void OnEnable()
    {
        isDestroyed = false;

        // 开场白播放，增加延迟
        StartCoroutine(PlayIntroWithDelay());

        // The intro is scheduled before this check, so it plays even without a controller; only
        // the event-driven lines need one.
        if (merchantController == null)
        {
            Debug.LogWarning("MerchantController 未分配，将无法播放交易和离开语音。", this);
            return;
        }

        merchantController.OnPurchaseSuccess += HandlePurchaseSuccess;
        merchantController.OnPurchaseFailNotEnoughMoney += HandlePurchaseFail;
        merchantController.OnMerchantDeparture += HandleDeparture;
    }

    private void OnDisable()
    {
        isDestroyed = true;

        if (merchantController == null)
        {
            return;
        }

        merchantController.OnPurchaseSuccess -= HandlePurchaseSuccess;
        merchantController.OnPurchaseFailNotEnoughMoney -= HandlePurchaseFail;
        merchantController.OnMerchantDeparture -= HandleDeparture;
    }

    private void OnDestroy()
    {
        isDestroyed = true;
    }

    // 开场白延迟协程
    private IEnumerator PlayIntroWithDelay()
    {
        yield return PausableCoroutine.WaitForSeconds(introDelay);

        if (!isDestroyed)
        {
            TryPlayVoiceLine(openingLineAudioBaseNames);
        }
    }

    /// <summary>
    /// async void lets these match the parameterless Action signature of the controller's events.
    /// </summary>
    private async void HandlePurchaseSuccess()
    {
        await TryPlayVoiceLine(purchaseSuccessAudioBaseNames);
    }

    private async void HandlePurchaseFail()
    {
        await TryPlayVoiceLine(purchaseFailAudioBaseNames);
    }

    /// <summary>
    /// Stopping the current line first lets the departure line play even when canInterrupt is
    /// false.
    /// </summary>
    private async void HandleDeparture()
    {
        StopCurrentVoice();
        await TryPlayVoiceLine(departureAudioBaseNames);
    }

    private async Task TryPlayVoiceLine(string[] baseNames)
    {
        if (isDestroyed || baseNames == null || baseNames.Length == 0)
        {
            return;
        }

        if (IsVoicePlaying())
        {
            if (canInterrupt)
            {
                StopCurrentVoice();
            }
            else
            {
                return;
            }
        }

        // A new random pick is made on each call, so the same line can repeat.
        string selectedBaseName = baseNames[Random.Range(0, baseNames.Length)];

        string primaryAddress;
        string fallbackAddress;

        // Languages 0 and 1 load the base name only. Others try the _EN variant first and then
        // fall back, so "greet" loads greet_EN.WAV and then greet.WAV.
        if (GlobalSettings.GamePlaySettings.language == 0 || GlobalSettings.GamePlaySettings.language == 1)
        {
            primaryAddress = $"Assets/_GameAssets/_Audio/SFX/Unit/Enemy/BossVoice/{selectedBaseName}.WAV";
            fallbackAddress = primaryAddress;
        }
        else
        {
            primaryAddress = $"Assets/_GameAssets/_Audio/SFX/Unit/Enemy/BossVoice/{selectedBaseName}_EN.WAV";
            fallbackAddress = $"Assets/_GameAssets/_Audio/SFX/Unit/Enemy/BossVoice/{selectedBaseName}.WAV";
        }

        AsyncOperationHandle<AudioClip> handle = Addressables.LoadAssetAsync<AudioClip>(primaryAddress);
        AudioClip audioToPlay = await handle.Task;

        // The failed handle is released before the retry. For languages 0 and 1 the retry loads
        // the same address again.
        if (handle.Status != AsyncOperationStatus.Succeeded || audioToPlay == null)
        {
            Addressables.Release(handle);
            Debug.LogWarning($"未找到主语言语音 '{primaryAddress}'，尝试备用 '{fallbackAddress}'...");
            handle = Addressables.LoadAssetAsync<AudioClip>(fallbackAddress);
            audioToPlay = await handle.Task;
        }

        // The object may have been disabled during the await. In that case the clip is released
        // without being played.
        if (isDestroyed)
        {
            Addressables.Release(handle);
            return;
        }

        if (handle.Status == AsyncOperationStatus.Succeeded && audioToPlay != null)
        {
            // The loop waits while the source still holds this clip and is playing or has a
            // nonzero time. When the source is stopped, rewound or given another clip, the handle
            // is released.
            AudioSource playingSource = AudioManager.Instance.PlayVoiceAtPosition(audioToPlay, transform.position, 10f);
            currentPlayingVoiceSource = playingSource;
            // The handle is released once the source has stopped playing this clip.
            while (playingSource != null && playingSource.clip == audioToPlay &&
                   (playingSource.isPlaying || playingSource.time > 0f))
            {
                await Task.Yield();
            }

            Addressables.Release(handle);
        }
        else
        {
            Debug.LogError($"加载商人语音失败！未找到 '{selectedBaseName}' 的资源。", this.gameObject);
            Addressables.Release(handle);
        }
    }

    /// <summary>
    /// Returns false once the tracked source stops, so a finished line never blocks or gets
    /// interrupted.
    /// </summary>
    private bool IsVoicePlaying()
    {
        return currentPlayingVoiceSource != null && currentPlayingVoiceSource.isPlaying;
    }

    /// <summary>
    /// The source goes back to AudioManager's pool only if it is still playing; the reference is
    /// cleared in both cases.
    /// </summary>
    private void StopCurrentVoice()
    {
        if (IsVoicePlaying())
        {
            AudioManager.Instance.ReturnSFXToPool(currentPlayingVoiceSource);
        }

        currentPlayingVoiceSource = null;
    }
}
