/*
 * Destroys its own GameObject in the first Update after the ParticleSystem cached in Start stops
 * being alive.
 */
using UnityEngine;

[RequireComponent(typeof(ParticleSystem))]
public class AutoDestroyParticle : MonoBehaviour
{
    private ParticleSystem _ps;

    void Start()
    {
        _ps = GetComponent<ParticleSystem>();
    }

    void Update()
    {
        // 如果粒子系统已停止播放且所有粒子已消失
        if (_ps != null && !_ps.IsAlive())
        {
            Destroy(gameObject);
        }
    }
}
