using System;

namespace ComponentFactory
{
    /// <summary>
    /// Creates the components that the SaaS classes use, by their class
    /// </summary>
    public static class Factory
    {
        public static object CreateComponent(Type ComponentType)
        {
            return Activator.CreateInstance(ComponentType);
        }
    }
}
