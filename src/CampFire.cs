/*
 * Turns the campfire off when the BeOperational interaction raises onOption. DoOption passes the
 * operator to OnUseCampFire, which zeroes the use count, disables CampManager and the fire's
 * Light2D, and sets the area light to intensity 1. It then activates the enemies and makes the
 * seller depart, destroying it 0.25 s later with a pooled effect. Finally it fades the particles
 * out over 0.5 s, shows the stage title and restarts the chapter's background music.
 */
using UnityEngine;

using UnityEngine.Rendering.Universal;
using System.Collections;


[RequireComponent(typeof(BeOperational))]
public class CampFire : MonoBehaviour
{
	
	[Header("核心数据")]
	[Tooltip("物品ID")]
	public int itemName;
	
	[Tooltip("消失特效")]
    public GameObject disapearFx;
    [Tooltip("传送音效")]
    public AudioClip outAudio;
    
    [Tooltip("粒子特效")]
    public ParticleSystem ptcSys;
	private Coroutine stopCoroutine;

	protected BeOperational operationalScript;

	protected ItemUse itemInfo;


	void Awake()
	{
		// Awake runs before OnEnable, so operationalScript is already cached when OnEnable
		// subscribes DoOption to onOption.
		operationalScript = GetComponent<BeOperational>();
		operationalScript.optionCode = this;
		operationalScript.itemName = itemName;

	}


	void OnEnable()
	{
		if (operationalScript != null)
		{
			operationalScript.onOption += DoOption; // 订阅事件
		}
	}


	void OnDisable()
	{
		if (operationalScript != null)
		{
			operationalScript.onOption -= DoOption; // 取消订阅
		}
	}



	public void DoOption()
	{
		OnUseCampFire(operationalScript.oprator);
	}
	
	/// <summary>
	/// Any fade still running is stopped first so two coroutines never write the emission rate at
	/// once; the handle is cleared again when a fade completes.
	/// </summary>
	public void StopParticlesGradually(float duration)
	    {
	        // 防止重复调用时多个协程叠加导致问题，先停止现有的
	        if (stopCoroutine != null)
	        {
	            StopCoroutine(stopCoroutine);
	        }
	        
	        // 启动新协程
	        stopCoroutine = StartCoroutine(StopParticlesGraduallyCoroutine(duration));
	    }
	
	    /// <summary>
	    /// 在指定时间内逐渐减少粒子发射率直至完全停止。
	    /// </summary>
	    private IEnumerator StopParticlesGraduallyCoroutine(float duration)
	    {
	        // 1. 获取当前的发射模块和初始发射率
	        var emission = ptcSys.emission;
	        // Only the constant of the rate is read, and it is then overwritten with constants;
	        // e.g. start 20 over 0.5 s gives t = 0.5 and a rate of 10 at 0.25 s elapsed.
	        float startRate = emission.rateOverTime.constant; // 假设使用恒定值，如果是曲线需要采样计算
	
	        // 2. 在指定时长内插值
	        float elapsedTime = 0f;
	
	        // With a duration of zero or less the loop never runs and the rate drops straight to
	        // 0.
	        while (elapsedTime < duration)
	        {
	            float t = elapsedTime / duration;
	            // 使用 Lerp 在初始发射率和0之间插值
	            float newRate = Mathf.Lerp(startRate, 0f, t);
	            // 更新发射模块的发射率
	            emission.rateOverTime = newRate;
	
	            elapsedTime += Time.deltaTime;
	            
	            // 每帧等待
	            yield return null;
	        }
	
	        // 3. 确保最终发射率为0
	        emission.rateOverTime = 0f;
	        
	        // 4. 发射率为0后，粒子不会立即消失，调用 Stop() 让已发射粒子也消失
	        ptcSys.Stop();
	        stopCoroutine = null;
	    }
	
	private void DestroySeller()
	{
		// The seller is looked up through NpcManager at call time, so the effect spawns wherever
		// the departing seller has moved to in the 0.25 s delay.
		ObjectPoolManager.Instance.GetObject(disapearFx, GlobalSettings.GamePlaySettings.mapScr.enemyPutter.Npcs.GetComponent<NpcManager>()
			.seller.transform.position, transform.rotation);
		Destroy(GlobalSettings.GamePlaySettings.mapScr.enemyPutter.Npcs.GetComponent<NpcManager>()
			.seller.GetComponent<MerchantController>().gameObject);
	}
	
	void OnUseCampFire(GameObject picker)
	    {
		    operationalScript.useNum = 0;
			GetComponent<CampManager>().enabled = false;
	        GetComponent<Light2D>().enabled = false;
	        GlobalSettings.GamePlaySettings.mapScr.areaLight.GetComponent<Light2D>().intensity = 1;
	        GlobalSettings.GamePlaySettings.mapScr.enemyPutter.enemies.SetActive(true);
			AudioManager.Instance.PlaySFXAtPosition(outAudio, transform.position, 1f);
	        GlobalSettings.GamePlaySettings.mapScr.enemyPutter.Npcs.GetComponent<NpcManager>()
		        .seller.GetComponent<MerchantController>().Depart();
	        
	        // Invoke finds DestroySeller by its string name, so renaming that method leaves this
	        // call with nothing to run.
	        Invoke("DestroySeller",0.25f);
	        StopParticlesGradually(0.5f);
	        
	        // Reads game string 45, then the one-based chapter number, a dash and the map name
	        // string; chapter index 2 is shown as 3.
	        GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.stageShowText.text =
		        $"{GlobalSettings.GamePlaySettings.GetGameString(45)}{GlobalSettings.GamePlaySettings.gameProgressScr.chapterManager.currentChapter + 1}" +
		        $"-{GlobalSettings.GamePlaySettings.GetGameString(GlobalSettings.GamePlaySettings.mapScr.chapterData.mapNameID)}";
	        
	        GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.stageShowManager.ShowIn();
	        GlobalSettings.GamePlaySettings.gameProgressScr.mapCreator.RestartMusicString((GlobalSettings.GamePlaySettings.gameProgressScr.chapterManager.chapterData[GlobalSettings.GamePlaySettings.gameProgressScr.chapterManager.currentChapter].backgroundMusic).name, false);
	    }
}
