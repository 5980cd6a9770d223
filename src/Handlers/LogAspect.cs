using System;

namespace SelfUI.Handlers
{
    /// <summary>
    /// Marks a method whose entry and exit are to be logged. The weaver that would call into it
    /// (MethodDecorator.Fody) is not available, so the attribute only marks the method.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor, AllowMultiple = false)]
    public sealed class LogAspect : Attribute
    {
    }
}
