/*
 * Counts a character's lifetime down in the character's own time scale. When the time runs out, it
 * zeroes the character's health and switches itself off, and a game or character pause freezes the
 * count.
 */
using UnityEngine;

[RequireComponent(typeof(Basic_CharactorController))]
public class SetTimeDead : MonoBehaviour
{
    [Tooltip("存活时间（秒）")]
    public float lifetime = 10f;

    private float _timer;
    private Basic_CharactorController _characterController;

    private void Awake()
    {
        _characterController = GetComponent<Basic_CharactorController>();
    }

    private void OnEnable()
    {
        // Each enable restarts the full lifetime.
        _timer = lifetime;
    }

    private void Update()
    {
        if (GlobalSettings.GamePlaySettings.isPause)return;
        if (_characterController.isPause) return;

        if (!_characterController.isAlive || _characterController.healthReal <= 0)
        {
            enabled = false;
            return;
        }

        // With myTimeScale 0.5, a 10 second lifetime lasts 20 real seconds.
        _timer -= Time.deltaTime * _characterController.myTimeScale;

        if (_timer <= 0)
        {
            KillCharacter();
        }
    }

    private void KillCharacter()
    {
        if (_characterController != null)
        {
            _characterController.healthReal = 0;
            enabled = false;
        }
    }
}
