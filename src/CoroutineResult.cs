using UnityEngine;

/// <summary>
/// 一个通用的、可返回值的协程结果容器。
/// 用于从子协程中获取返回值。
/// </summary>
/// <typeparam name="T">期望返回的值的类型</typeparam>
public class CoroutineResult<T>
{
    /// <summary>
    /// Holds default(T) until the coroutine assigns it, so read it only after the coroutine
    /// finishes.
    /// </summary>
    public T Value;
}
