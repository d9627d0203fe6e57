// Stand-in for UnityEngine.RectTransform: the UI transform; anchoredPosition follows the
// anchors and pivot inside the parent's rect, sizeDelta and the rect as Unity computes them.
using System;

namespace UnityEngine
{
    public sealed partial class RectTransform : Transform
    {
    }
}
