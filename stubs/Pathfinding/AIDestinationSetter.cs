// Stand-in for the A* Pathfinding Project's Pathfinding.AIDestinationSetter as this game uses it:
// the game writes the place to go into PathTargetPos; the setter has the Seeker on its GameObject
// path there when the target changes and every half second (the seeker's nextpoint then leads
// the way), asking only while the seeker has no request waiting.
using System;
using UnityEngine;

namespace Pathfinding
{
    public class AIDestinationSetter : MonoBehaviour
    {
        public Vector3 PathTargetPos;

        const float RepathRate = 0.5f;
        [NonSerialized] Seeker seeker;
        [NonSerialized] Vector3 lastTarget;
        [NonSerialized] float lastTime = float.NegativeInfinity;

        void Update()
        {
            if (seeker == null) seeker = GetComponent<Seeker>();
            if (seeker == null || !seeker.IsDone()) return;
            if (PathTargetPos != lastTarget || Time.time - lastTime >= RepathRate)
            {
                lastTarget = PathTargetPos;
                lastTime = Time.time;
                seeker.StartPath(transform.position, PathTargetPos, null);
            }
        }
    }
}
