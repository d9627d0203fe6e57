/*
 * Spins a bullet about Z at rotationSpeed degrees per second, scaled by the owner's myTimeScale
 * and halted while the game is paused. randomDir gives it a random starting heading in Start. When
 * the Bullet_Basic reference is left empty, it is filled from the same object in the editor and at
 * Awake.
 */
using UnityEngine;

public class BulletSwing : MonoBehaviour
{
    [Header("参数")]

    public Bullet_Basic bulletScr;
    // 每秒旋转速度
    [Tooltip("角速度")]
    public float rotationSpeed;

    // 累计旋转角度
    private float accumulatedRotation = 0f;

    // 随机角度
    [Tooltip("随机角度")]
    public bool randomDir;

    private void Reset() // 当脚本组件被添加到游戏对象或被重置时自动调用
    {
        // 在编辑器中操作时自动赋值（如果未手动指定）
        if (bulletScr == null)
        {
            bulletScr = GetComponent<Bullet_Basic>();
        }
    }

    private void OnValidate()
    {
        // 在编辑器中操作时自动赋值（如果未手动指定）
        if (bulletScr == null)
        {
            bulletScr = GetComponent<Bullet_Basic>();
        }
    }

    void Awake()
    {
        // 确保在 游戏运行时 也能自动绑定
        if (bulletScr == null)
        {
            bulletScr = GetComponent<Bullet_Basic>();
        }
    }

    private void Start()
    {

        if (randomDir)  
        {
            Quaternion direction = Quaternion.AngleAxis(Random.Range(0f, 360f), Vector3.forward);
            transform.rotation = direction;
        }
    }

    void Swing()
    {

        // 时间缩放
        float timeScale = 1f;
        if (bulletScr != null && bulletScr.ownerBasicChr != null)
        {
            timeScale = bulletScr.ownerBasicChr.myTimeScale;
        }

        // 累积该帧应转动的角度
        transform.Rotate(0, 0, rotationSpeed * Time.deltaTime * timeScale);
        // accumulatedRotation tracks the turned angle within 0..360: 350 plus 20 gives 10, and -10
        // becomes 350.
        accumulatedRotation += rotationSpeed * Time.deltaTime * timeScale;

        // 确保角度在0-360度范围内
        if (accumulatedRotation >= 360f)
        {   
            accumulatedRotation -= 360f;
            // The return only skips the negative check, which cannot apply after subtracting 360
            // from a value of 360 or more.
            return;
        }

        if (accumulatedRotation < 0) 
        {
            accumulatedRotation += 360f;
        }
    }

    void Update()
    {
        // 在暂停的时候这个东西还是要暂停转向
        if (GlobalSettings.GamePlaySettings.isPause)
            return;

        Swing();
    }
}
