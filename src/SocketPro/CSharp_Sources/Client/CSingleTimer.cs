/// <summary>
/// Callback that takes one untyped state object and returns nothing.
/// </summary>
public delegate void CSingleTimerFunc(object state);
