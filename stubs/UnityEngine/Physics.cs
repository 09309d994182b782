namespace UnityEngine
{
    public static class Physics
    {
        internal static void Simulate() { }
    }
}
