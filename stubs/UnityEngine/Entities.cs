// Part of the engine stand-in (stands in for Unity's Entities, Transforms and Entities Graphics
// packages, and UnityEngine.Rendering): worlds, systems, per-entity component storage; render
// data is kept, nothing is drawn.
using System;
using System.Collections.Generic;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace Unity.Entities
{
    public interface IComponentData { }

    // Marks an entity as a template: Instantiate copies it without this tag.
    public struct Prefab : IComponentData { }

    public readonly record struct Entity(int Index, int Version)
    {
        public static Entity Null => default;
    }

    public sealed class EntityManager
    {
        readonly Dictionary<Entity, Dictionary<Type, object>> entities = new();
        int next;

        public Entity CreateEntity(params Type[] types)
        {
            // Indices start at 1 and are never reused, and every entity keeps version 1, unlike
            // Unity, which gives a destroyed entity's index to a later entity with a higher
            // version. A destroyed Entity value therefore never equals a newer one here.
            var entity = new Entity(++next, 1);
            var components = new Dictionary<Type, object>();
            foreach (Type type in types) components[type] = Activator.CreateInstance(type);
            entities[entity] = components;
            return entity;
        }

        Dictionary<Type, object> Of(Entity entity) => entities.TryGetValue(entity, out var c) ? c
            : throw new ArgumentException($"{entity} does not exist.");

        public bool Exists(Entity entity) => entities.ContainsKey(entity);
        public bool HasComponent<T>(Entity entity) => entities.TryGetValue(entity, out var c) && c.ContainsKey(typeof(T));

        public void AddComponent<T>(Entity entity) where T : struct
        {
            var components = Of(entity);
            if (!components.ContainsKey(typeof(T))) components[typeof(T)] = default(T);
        }

        public void AddComponentData<T>(Entity entity, T data) where T : struct, IComponentData => Of(entity)[typeof(T)] = data;

        public void SetComponentData<T>(Entity entity, T data) where T : struct, IComponentData
        {
            var components = Of(entity);
            if (!components.ContainsKey(typeof(T))) throw new ArgumentException($"{entity} has no {typeof(T).Name}.");
            components[typeof(T)] = data;
        }

        public T GetComponentData<T>(Entity entity) where T : struct, IComponentData =>
            Of(entity).TryGetValue(typeof(T), out object value) ? (T)value : throw new ArgumentException($"{entity} has no {typeof(T).Name}.");

        internal void SetShared(Entity entity, object data) => Of(entity)[data.GetType()] = data;

        public Entity Instantiate(Entity source)
        {
            Entity copy = CreateEntity();
            foreach (var pair in Of(source))
                if (pair.Key != typeof(Prefab)) entities[copy][pair.Key] = pair.Value;
            return copy;
        }

        public void DestroyEntity(Entity entity) => entities.Remove(entity);

        public Entity[] GetAllEntities() => new List<Entity>(entities.Keys).ToArray();
    }

    public abstract class SystemBase
    {
        public World World { get; internal set; }
        public EntityManager EntityManager => World.EntityManager;
        protected virtual void OnCreate() { }
        protected abstract void OnUpdate();
        protected virtual void OnDestroy() { }
        internal void Create() => OnCreate();
        internal void Update() => OnUpdate();
        internal void Destroy() => OnDestroy();
    }

    public sealed class World : IDisposable
    {
        readonly List<SystemBase> systems = new();
        public static World DefaultGameObjectInjectionWorld { get; set; }
        public string Name { get; }
        bool disposed;
        public EntityManager EntityManager { get; } = new();

        public World(string name) { Name = name; }

        public T CreateSystemManaged<T>() where T : SystemBase, new()
        {
            var system = new T { World = this };
            systems.Add(system);
            system.Create();
            return system;
        }

        public T GetExistingSystemManaged<T>() where T : SystemBase
        {
            foreach (SystemBase system in systems)
                if (system is T found) return found;
            return null;
        }

        // Runs every system once, in creation order.
        public void Update()
        {
            foreach (SystemBase system in systems.ToArray())
            {
                try { system.Update(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            for (int i = systems.Count - 1; i >= 0; i--)
            {
                try { systems[i].Destroy(); }
                catch (Exception e) { Debug.LogException(e); }
            }
            systems.Clear();
            if (DefaultGameObjectInjectionWorld == this) DefaultGameObjectInjectionWorld = null;
        }
    }

    /// <summary>
    /// The types passed to both ordering attributes are discarded and have no effect on when a
    /// system updates, unlike Unity, which places each system in the named group and sorts it by
    /// these attributes.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class UpdateInGroupAttribute : Attribute
    {
        public UpdateInGroupAttribute(Type groupType) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class UpdateBeforeAttribute : Attribute
    {
        public UpdateBeforeAttribute(Type systemType) { }
    }

    public class ComponentSystemGroup : SystemBase
    {
        /// <summary>
        /// Updates no child systems, unlike Unity's groups, which update the systems sorted into
        /// them. Here World.Update calls each system directly, so a group only runs this empty
        /// body.
        /// </summary>
        protected override void OnUpdate() { }
    }

    public class SimulationSystemGroup : ComponentSystemGroup { }
}

namespace Unity.Transforms
{
    /// <summary>
    /// Nothing here fills LocalToWorld from LocalTransform, unlike Unity, where this group's
    /// systems recompute it every frame. A LocalToWorld value changes only when code sets it.
    /// </summary>
    public class TransformSystemGroup : ComponentSystemGroup { }

    public struct LocalTransform : IComponentData
    {
        public float3 Position;
        public quaternion Rotation;
        public float Scale;
        public static readonly LocalTransform Identity = new() { Rotation = quaternion.identity, Scale = 1f };

        public static LocalTransform FromPositionRotationScale(float3 position, quaternion rotation, float scale) =>
            new() { Position = position, Rotation = rotation, Scale = scale };
    }

    public struct LocalToWorld : IComponentData
    {
        public float4x4 Value;
    }
}

namespace Unity.Rendering
{
    public sealed class RenderMeshArray
    {
        public Material[] Materials { get; }
        public Mesh[] Meshes { get; }
        public RenderMeshArray(Material[] materials, Mesh[] meshes) { Materials = materials; Meshes = meshes; }
    }

    public struct RenderMeshDescription
    {
        public ShadowCastingMode ShadowCastingMode;
        public bool ReceiveShadows;
        public RenderMeshDescription(ShadowCastingMode shadowCastingMode = ShadowCastingMode.Off, bool receiveShadows = false)
        {
            ShadowCastingMode = shadowCastingMode;
            ReceiveShadows = receiveShadows;
        }
    }

    // Indices into the entity's RenderMeshArray.
    public struct MaterialMeshInfo : IComponentData
    {
        public int Material, Mesh;
        public static MaterialMeshInfo FromRenderMeshArrayIndices(int materialIndexInRenderMeshArray, int meshIndexInRenderMeshArray) =>
            new() { Material = materialIndexInRenderMeshArray, Mesh = meshIndexInRenderMeshArray };
    }

    public static class RenderMeshUtility
    {
        /// <summary>
        /// The description is ignored, and only the RenderMeshArray and the MaterialMeshInfo are
        /// stored, unlike Entities Graphics, which also adds bounds, filter settings and other
        /// rendering components.
        /// </summary>
        public static void AddComponents(Entity entity, EntityManager entityManager, in RenderMeshDescription renderMeshDescription,
            RenderMeshArray renderMeshArray, MaterialMeshInfo materialMeshInfo = default)
        {
            entityManager.SetShared(entity, renderMeshArray);
            entityManager.AddComponentData(entity, materialMeshInfo);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

    public enum BlendMode { Zero = 0, One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }

    public static class SplashScreen
    {
        /// <summary>
        /// Always true here, unlike Unity, where it stays false while the splash screen is still
        /// showing.
        /// </summary>
        public static bool isFinished => true;
    }
}
