/*
 * Runs a comic cutscene and reports how it ended. On Start it pauses hero1 if there is one,
 * restarts the BGM with the music clip and plays the intro sound. The comic ends either when the
 * UI Cancel action fires, which raises OnSkipRequested, or when FinishComic is called, which
 * raises OnAnimationFinished. The shared _isFinished flag lets only the first of these two exits
 * raise its event. CleanUpAudio is separate and fades out the music and cuts the sound effects.
 */
using UnityEngine;
using UnityEngine.InputSystem;
public class ComicUISrc : MonoBehaviour
{
    public AudioClip introAudio;
    public AudioClip music;

    private GameInput _playerInput;

    // 事件
    public System.Action OnAnimationFinished; // 正常播完
    public System.Action OnSkipRequested;     // 玩家要跳过

    private bool _isFinished = false;          // 防止多次触发终点逻辑
    private void Awake()
    {
        // 初始化输入类
        _playerInput = new GameInput();
    }

    private void OnEnable()
    {
        // The input wrapper must be enabled before its actions raise performed, and it is created
        // in Awake, which runs before this.
        _playerInput.Enable();
        // 监听 UI Map 下的 Cancel 动作的 .performed 事件
        // 绑定事件
        _playerInput.UI.Cancel.performed += HandleSkip;
    }

    private void OnDisable()
    {
        _playerInput.UI.Cancel.performed -= HandleSkip;
        // The handler is removed before the input is disabled, so a disabled comic no longer
        // reacts to Cancel.
        _playerInput.Disable();
    }

    // 处理跳过逻辑
    private void HandleSkip(InputAction.CallbackContext obj)
    {
        // 如果已经在跳过或播完了，就别重复执行
        if (_isFinished) return;

        _isFinished = true;

        Debug.Log("ComicUI: 按下取消/ESC，请求跳过");

        // 广播：请求跳过！
        OnSkipRequested?.Invoke();
    }



    private void Start()
    {
        if(GlobalSettings.GamePlaySettings.gameProgressScr.mapCreator.hero1Scr)
        {
            GlobalSettings.GamePlaySettings.gameProgressScr.mapCreator.hero1Scr.isPause = true;
        }
        // The argument is the fade time in seconds, so 0 cuts the previous music at once before
        // the comic track starts.
        AudioManager.Instance.StopBGM(0);
        AudioManager.Instance.FreshBGMVolume();
        if (music != null)
        {
            AudioManager.Instance.PlayBGM(music.name, true,1,true);
        }
        // 2. 播放开场音效
        if (introAudio != null)
        {
            AudioManager.Instance.PlaySFX(introAudio,1);
        }
  
    }

    // 这个方法在动画播放完时调用
    public void FinishComic()
    {

        // The hero is unpaused before the _isFinished check, so a FinishComic call after a skip
        // still clears isPause; HandleSkip itself never unpauses.
        if (GlobalSettings.GamePlaySettings.gameProgressScr.mapCreator.hero1Scr)
        {
            GlobalSettings.GamePlaySettings.gameProgressScr.mapCreator.hero1Scr.isPause = false;
        }
        if (_isFinished) return;
        _isFinished = true;

        // 广播出去，告诉监听者 "我放完了"
        OnAnimationFinished?.Invoke();
    }

    public void CleanUpAudio()
    {
        // 1. 对 BGM 执行平滑淡出 (Fade Out)
        // 0.3f 是淡出所需的秒数 (无论拖动进度条多快，声音都会在0.3秒内平滑消失，绝不爆音)
        AudioManager.Instance.StopBGM(0.3f);

        // 2. 立即切断所有残留的 SFX (因为声效时间极短，切掉不会有爆音)
        AudioManager.Instance.StopAllSFX();
    }
}
