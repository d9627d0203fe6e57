/*
 * Coroutine helpers that follow the game's pause flag in GlobalSettings. WaitForPause returns one
 * shared WaitForUnpause, which keeps waiting while isPause is true. WaitForSeconds counts only
 * time that passes while the game is not paused.
 */
using System.Collections;
using UnityEngine;

public static class PausableCoroutine
{
    /// <summary>
    /// The instance holds no state of its own, so one copy can be shared by every coroutine.
    /// </summary>
    private static readonly WaitForUnpause _waitForUnpauseInstance = new WaitForUnpause();

    /// <summary>
    /// 核心方法：在协程中 yield return PausableCoroutine.WaitForPause();
    /// 效果：如果 Time.timeScale 为 0，协程会暂停；恢复后协程继续。
    /// </summary>
    public static WaitForUnpause WaitForPause()
    {
        return _waitForUnpauseInstance;
    }

    /// <summary>
    /// 进阶方法：可暂定的延时等待
    /// 效果：暂停时，计时会相应停顿
    /// </summary>
    public static IEnumerator WaitForSeconds(float seconds)
    {
        float startTime = Time.time;
        float elapsedTime = 0;

        while (elapsedTime < seconds)
        {
            yield return null; // 等待一帧

            // While paused, startTime moves forward by each frame's deltaTime, so paused frames
            // are not counted. For example, a 1 s pause at time scale 1 shifts the start by 1 s.
            if (!GlobalSettings.GamePlaySettings.isPause)
            {
                // 只有在未暂停时，才增加计时
                elapsedTime = Time.time - startTime;
            }
            else
            {
                // 如果暂停了，我们补偿起始时间，保证暂停时间不计入
                startTime += Time.deltaTime;
            }
        }
    }
}
public class WaitForUnpause : CustomYieldInstruction
{
    public override bool keepWaiting
    {
        // 只要 isPause 为 true，该指令就会让协程继续保持等待
        get { return GlobalSettings.GamePlaySettings.isPause; }
    }
}
