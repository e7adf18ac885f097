/*
 * Builds simple primitive props for the current zone's service points from records read through
 * the native world library. Kind 0 becomes a merchant stall and any other kind a notice board.
 * Update checks the zone every frame and, on a change, destroys the old set and rebuilds
 * everything under one parent, using -1 while not in the world. Services keeps the latest records
 * for other code to read.
 */
using System;
using Mmo.Native;
using UnityEngine;

namespace Mmo.Game
{
    internal sealed class WorldServices : MonoBehaviour
    {
        ClientSyncSystem sync;
        Material wood, cloth, person;
        internal MmoService[] Services { get; private set; } = Array.Empty<MmoService>();
        GameObject scenery;
        /// <summary>
        /// Starts at -2 so the first Update always builds, even outside the world (-1).
        /// </summary>
        int zone = -2;

        /// <summary>
        /// Service interaction range as reported by the native library.
        /// </summary>
        internal static float Range => NativeMethods.mmo_world_service_range();

        /// <summary>Reads the service records of a zone.</summary>
        internal static unsafe MmoService[] Read(int zone)
        {
            // Starts with room for 8. The native call returns the zone's total; when that exceeds
            // the buffer, the buffer grows to twice the total and the call is repeated. The result
            // is then trimmed. With 11 records: 8 are too few, 22 are allocated, and the array is
            // trimmed to 11. A total of 0 gives an empty array.
            MmoService[] records = new MmoService[8];
            nuint total;
            while (true)
            {
                fixed (MmoService* buffer = records) total = NativeMethods.mmo_world_services(zone, buffer, (nuint)records.Length);
                if (total <= (nuint)records.Length) break;
                records = new MmoService[(int)total * 2];
            }
            Array.Resize(ref records, (int)total);
            return records;
        }

        internal void Initialize(ClientSyncSystem client, Material wood, Material person)
        {
            sync = client;
            // Timber is a copy of the given material with its texture cleared and tinted brown,
            // and canvas is a tinted copy of the person material. OnDestroy destroys both copies;
            // the person material is shared and not destroyed.
            this.wood = new Material(wood) { name = "Town timber" };
            this.wood.SetTexture("_BaseMap", null);
            this.wood.SetColor("_BaseColor", new Color(0.36f, 0.19f, 0.08f));
            cloth = new Material(person) { name = "Town canvas" };
            cloth.SetColor("_BaseColor", new Color(0.9f, 0.72f, 0.4f));
            this.person = person;
        }

        void OnDestroy()
        {
            Destroy(wood);
            Destroy(cloth);
        }

        void Update()
        {
            if (sync == null) return;
            int current = sync.State == ConnectionState.InWorld ? sync.Zone : -1;
            if (zone == current) return;
            zone = current;
            if (scenery != null) Destroy(scenery);
            Services = Read(zone);
            scenery = new GameObject("Townsfolk");
            scenery.transform.SetParent(transform, false);
            foreach (var service in Services)
            {
                var center = new Vector3(service.x, 0f, service.y);
                // Positions are offsets from the service point, with the counter in front of the
                // merchant at −z.
                if (service.kind == 0)
                {
                    Part("Merchant", PrimitiveType.Capsule, center + new Vector3(0, 1.15f, 0.7f), new Vector3(0.75f, 1.15f, 0.75f), person);
                    Part("Counter", PrimitiveType.Cube, center + new Vector3(0, 0.8f, -0.6f), new Vector3(3.4f, 1.6f, 1.1f), wood);
                    foreach (var x in new[] { -1.65f, 1.65f })
                        Part("Canopy post", PrimitiveType.Cube, center + new Vector3(x, 1.8f, 0), new Vector3(0.15f, 3.6f, 0.15f), wood);
                    Part("Awning", PrimitiveType.Cube, center + Vector3.up * 3.6f, new Vector3(3.7f, 0.2f, 2.4f), cloth);
                    for (var i = -1; i <= 1; i++)
                        Part("Potion jar", PrimitiveType.Capsule, center + new Vector3(i * .7f, 1.9f, -.6f), new Vector3(.3f, .3f, .3f), cloth);
                }
                else
                {
                    foreach (var x in new[] { -1.1f, 1.1f })
                        Part("Board post", PrimitiveType.Cube, center + new Vector3(x, 1.6f, 0), new Vector3(.2f, 3.2f, .25f), wood);
                    Part("Notice board", PrimitiveType.Cube, center + Vector3.up * 2.4f, new Vector3(2.8f, 1.9f, .3f), wood);
                    for (var i = -1; i <= 1; i++)
                        Part("Posted bounty", PrimitiveType.Cube, center + new Vector3(i * .72f, 2.4f, -.18f), new Vector3(.57f, 1.1f, .04f), cloth);
                }
            }
        }

        void Part(string name, PrimitiveType type, Vector3 position, Vector3 scale, Material material)
        {
            var value = GameObject.CreatePrimitive(type);
            value.name = name;
            value.transform.SetParent(scenery.transform, false);
            value.transform.position = position;
            value.transform.localScale = scale;
            value.GetComponent<Renderer>().sharedMaterial = material;
            // The collider is removed so the part is only visual.
            Destroy(value.GetComponent<Collider>());
        }
    }
}
