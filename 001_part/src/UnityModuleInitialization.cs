/*
 * Registers the particle-system module's engine types with UnityEngine.TypeManagerV2. Initialize
 * calls RegisterLifecycleMethod, which calls Register. Register opens one registration scope keyed
 * on this class's type handle and runs seven helpers inside it in a fixed order. Three helpers
 * register a factory, a function pointer to a CreateInstance method that builds a new
 * ParticleSystem, ParticleSystemForceField or ParticleSystemRenderer. The other four register the
 * MinMaxCurve and MinMaxGradient nested types, plain and blittable, by type handle and a generated
 * name.
 */
using System;
using System.Buffers;
using System.Runtime.CompilerServices;
using Unity.Burst;
using Unity.Jobs;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Scripting;
using UnityEngine;
using UnityEngine.Scripting;
using UnityEngine.Internal;
using UnityEngine.Bindings;
using UnityEngine.Rendering;
using UnityEngine.Playables;
using UnityEngine.Audio;

internal static class __UnityModuleInitialization
{
    [RequiredByAssembly]
    internal static void Initialize()
    {
        // Initialization only forwards to the module's registration; no type is registered
        // directly here.
        UnityEngine__ParticleSystemModule__SFR.RegisterLifecycleMethod();
    }
}

internal static class UnityEngine__ParticleSystemModule__SFR
{
    [RequiredByAssembly]
    [StubBodyIfTypeNotUsed(typeof(UnityEngine.ParticleSystem))]
    static object CreateInstance_198()
    {
        // Takes no arguments and returns the new component as object, which matches the
        // delegate*<object> signature the factory registration casts this method to.
        return new UnityEngine.ParticleSystem();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [StubBodyIfTypeNotUsed(typeof(UnityEngine.ParticleSystem))]
    unsafe static void RegisterUniqueComponentType_198()
    {
        // The method's address is taken as a managed function pointer, then cast through void* to
        // IntPtr so it travels as a raw pointer. The name argument is empty, and the trailing
        // number equals the method's suffix.
        UnityEngine.TypeManagerV2.RegisterFactory(typeof(UnityEngine.ParticleSystem).TypeHandle, "", (IntPtr)(void*)(delegate*<object>)(&CreateInstance_198), 198);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [StubBodyIfTypeNotUsed(typeof(UnityEngine.ParticleSystem.MinMaxCurve))]
    static void RegisterComponentType_44()
    {
        // Unlike the factory helpers, this passes a generated name and a final 0 with no function
        // pointer. The name joins module, namespace and nested type path with double underscores.
        UnityEngine.TypeManagerV2.RegisterType(typeof(UnityEngine.ParticleSystem.MinMaxCurve).TypeHandle, "UnityEngine__ParticleSystemModule____UnityEngine__ParticleSystem__MinMaxCurve", 0);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [StubBodyIfTypeNotUsed(typeof(UnityEngine.ParticleSystem.MinMaxCurveBlittable))]
    static void RegisterComponentType_45()
    {
        UnityEngine.TypeManagerV2.RegisterType(typeof(UnityEngine.ParticleSystem.MinMaxCurveBlittable).TypeHandle, "UnityEngine__ParticleSystemModule____UnityEngine__ParticleSystem__MinMaxCurveBlittable", 0);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [StubBodyIfTypeNotUsed(typeof(UnityEngine.ParticleSystem.MinMaxGradient))]
    static void RegisterComponentType_46()
    {
        UnityEngine.TypeManagerV2.RegisterType(typeof(UnityEngine.ParticleSystem.MinMaxGradient).TypeHandle, "UnityEngine__ParticleSystemModule____UnityEngine__ParticleSystem__MinMaxGradient", 0);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [StubBodyIfTypeNotUsed(typeof(UnityEngine.ParticleSystem.MinMaxGradientBlittable))]
    static void RegisterComponentType_47()
    {
        UnityEngine.TypeManagerV2.RegisterType(typeof(UnityEngine.ParticleSystem.MinMaxGradientBlittable).TypeHandle, "UnityEngine__ParticleSystemModule____UnityEngine__ParticleSystem__MinMaxGradientBlittable", 0);
    }

    [RequiredByAssembly]
    [StubBodyIfTypeNotUsed(typeof(UnityEngine.ParticleSystemForceField))]
    static object CreateInstance_330()
    {
        return new UnityEngine.ParticleSystemForceField();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [StubBodyIfTypeNotUsed(typeof(UnityEngine.ParticleSystemForceField))]
    unsafe static void RegisterUniqueComponentType_330()
    {
        // Same factory pattern as the ParticleSystem helper: an empty name, a pointer to
        // CreateInstance_330, and the matching number 330.
        UnityEngine.TypeManagerV2.RegisterFactory(typeof(UnityEngine.ParticleSystemForceField).TypeHandle, "", (IntPtr)(void*)(delegate*<object>)(&CreateInstance_330), 330);
    }

    [RequiredByAssembly]
    [StubBodyIfTypeNotUsed(typeof(UnityEngine.ParticleSystemRenderer))]
    static object CreateInstance_199()
    {
        return new UnityEngine.ParticleSystemRenderer();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [StubBodyIfTypeNotUsed(typeof(UnityEngine.ParticleSystemRenderer))]
    unsafe static void RegisterUniqueComponentType_199()
    {
        // Same factory pattern again, pointing at CreateInstance_199 and passing 199.
        UnityEngine.TypeManagerV2.RegisterFactory(typeof(UnityEngine.ParticleSystemRenderer).TypeHandle, "", (IntPtr)(void*)(delegate*<object>)(&CreateInstance_199), 199);
    }

    [RequiredByAssembly]
    internal static void Register()
    {
        // The using block disposes the object returned by BeginRegistration once the seventh call
        // returns, or earlier if any call throws. Every registration below therefore runs inside
        // that one scope.
        using (UnityEngine.TypeManagerV2.BeginRegistration(typeof(UnityEngine__ParticleSystemModule__SFR).TypeHandle))
        {
            RegisterUniqueComponentType_198();    //  0 <---------------------------------------------- UnityEngine.ParticleSystem
            RegisterComponentType_44();    //  1 <------------------------------- UnityEngine.ParticleSystem.MinMaxCurve
            RegisterComponentType_45();    //  2 <------------------------------- UnityEngine.ParticleSystem.MinMaxCurveBlittable
            RegisterComponentType_46();    //  3 <------------------------------ UnityEngine.ParticleSystem.MinMaxGradient
            RegisterComponentType_47();    //  4 <------------------------- UnityEngine.ParticleSystem.MinMaxGradientBlittable
            RegisterUniqueComponentType_330();    //  5 <-------------------------------------- UnityEngine.ParticleSystemForceField
            RegisterUniqueComponentType_199();    //  6 <----------------------------------- UnityEngine.ParticleSystemRenderer
        }
    }

    internal static void RegisterLifecycleMethod()
    {
        // No flag here stops a repeated call from registering the same seven types again. What
        // happens in that case is left to TypeManagerV2.
        Register();
    }
}
