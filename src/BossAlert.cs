using UnityEngine;

/// <summary>
/// Has no behaviour yet; its Start and Update are empty.
/// </summary>
public class BossAlert : MonoBehaviour
{
    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        
    }
}
