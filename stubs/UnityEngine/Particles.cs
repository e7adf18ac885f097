// Part of the engine stand-in (stands in for Unity): the type registry that engine modules fill when
// they start, the particle-system types 001_part registers, and the attributes and namespaces it names.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class TypeManagerV2
    {
        // Index: the position under its scope; Number: the registering call's last argument.
        public sealed record Registration(Type Scope, int Index, Type Type, string Name, IntPtr Factory, int Number)
        {
            // Calls the factory pointer (a static method taking nothing and returning object).
            public unsafe object CreateInstance() => Factory != IntPtr.Zero ? ((delegate*<object>)Factory)()
                : throw new InvalidOperationException(Type + " was registered without a factory.");

            public override string ToString() =>
                $"TypeManagerV2 {Scope?.FullName ?? "(no scope)"} #{Index}: {Type.FullName} name=\"{Name}\" factory={(Factory != IntPtr.Zero ? "yes" : "no")} number={Number}";
        }

        static readonly List<Registration> registrations = new();
        static readonly Stack<Type> scopes = new();

        public static IReadOnlyList<Registration> Registrations => registrations;

        public static IDisposable BeginRegistration(RuntimeTypeHandle scope)
        {
            scopes.Push(Type.GetTypeFromHandle(scope));
            return new ScopeEnd();
        }

        sealed class ScopeEnd : IDisposable
        {
            bool ended;
            public void Dispose()
            {
                if (!ended) scopes.Pop();
                ended = true;
            }
        }

        public static void RegisterFactory(RuntimeTypeHandle type, string name, IntPtr factory, int index) => Add(type, name, factory, index);
        public static void RegisterType(RuntimeTypeHandle type, string name, int index) => Add(type, name, IntPtr.Zero, index);

        static void Add(RuntimeTypeHandle type, string name, IntPtr factory, int number)
        {
            Type scope = scopes.Count > 0 ? scopes.Peek() : null;
            registrations.Add(new Registration(scope, registrations.FindAll(r => r.Scope == scope).Count,
                Type.GetTypeFromHandle(type), name, factory, number));
        }
    }

    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve { }
        public struct MinMaxCurveBlittable { }
        public struct MinMaxGradient { }
        public struct MinMaxGradientBlittable { }
    }

    public sealed class ParticleSystemForceField : Behaviour { }

    public sealed class ParticleSystemRenderer : Renderer { }
}

namespace UnityEngine.Scripting
{
    // Keeps a member that the engine reaches only by reflection or pointer.
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class, Inherited = false)]
    public sealed class RequiredByAssemblyAttribute : Attribute { }
}

namespace UnityEngine.Bindings
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class StubBodyIfTypeNotUsedAttribute : Attribute
    {
        public Type Type { get; }
        public StubBodyIfTypeNotUsedAttribute(Type type) { Type = type; }
    }
}

// The namespaces below only have to exist for 001_part's usings: one small type each.
namespace Unity.Burst
{
    public sealed class BurstCompileAttribute : Attribute { }
}

namespace Unity.Jobs
{
    public interface IJob { }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    public static class UnsafeUtility { }
}

namespace Unity.Scripting
{
    public sealed class NoAutoStaticsCleanupAttribute : Attribute { }
}

namespace UnityEngine.Internal
{
    public sealed class ExcludeFromDocsAttribute : Attribute { }
}

namespace UnityEngine.Playables
{
    public interface IPlayable { }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object { }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager { }
}
