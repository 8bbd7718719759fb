namespace WelneMex.Core
{
    /// <summary>
    /// A call with no arguments and no result, for the settings and dialog events.
    /// </summary>
    public delegate void MethodCaller();
}
