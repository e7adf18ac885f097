/*
 * Scatters trees, rocks, bushes and logs over each zone from a random generator seeded by the
 * zone. They are drawn with GPU instancing, one batch per mesh per grid cell. A rebuild runs
 * whenever the zone changes, with 0 used while not in the world. It clears the old batches and
 * arches, reads the zone's obstacles and portals, and keeps placed points away from them and from
 * the central clearing. Each portal also gets a stone arch built from cubes with their colliders
 * removed.
 */
using System.Collections.Generic;
using Mmo.Native;
using Unity.Entities;
using UnityEngine;
using UnityEngine.Rendering;

namespace Mmo.Game
{
    /// <summary>Seeded scenery and portal gateways, drawn in distance- and frustum-culled batches.</summary>
    public sealed class WorldScenery : MonoBehaviour
    {
        /// <summary>
        /// Indices 0 and 1 are the tall tree meshes; Build gives them larger scales than the rest.
        /// </summary>
        private static readonly string[] Names =
        {
            "tree_oak", "tree_pineRoundA", "rock_largeA", "rock_largeC", "plant_bush", "log"
        };
        /// <summary>
        /// Instances of one mesh inside one 128-unit grid cell, with bounds covering that cell.
        /// </summary>
        private sealed class Batch { public Mesh Mesh; public Matrix4x4[] Poses; public Bounds Bounds; }
        private Mesh[] meshes;
        private Material nature, stone, glow;
        private ClientSyncSystem sync;
        private readonly List<Batch> batches = new List<Batch>();
        private readonly Plane[] planes = new Plane[6];
        private readonly List<GameObject> gateways = new List<GameObject>();
        private int zone = -1;

        private void Start()
        {
            sync = World.DefaultGameObjectInjectionWorld?.GetExistingSystemManaged<ClientSyncSystem>();
            nature = Resources.Load<Material>("Scenery/Nature");
            stone = Resources.Load<Material>("Scenery/Stone");
            glow = Resources.Load<Material>("Scenery/Glow");
            meshes = new Mesh[Names.Length];
            for (int index = 0; index < Names.Length; index++)
            {
                GameObject model = Resources.Load<GameObject>("Scenery/" + Names[index]);
                // A missing model leaves its mesh slot null, and Build then skips that type.
                if (model != null) meshes[index] = model.GetComponentInChildren<MeshFilter>().sharedMesh;
            }
        }

        private void LateUpdate()
        {
            // Nothing is drawn until Start has loaded the resources; without the nature material,
            // scenery stays off.
            if (sync == null || nature == null || meshes == null) return;
            int currentZone = sync.State == ConnectionState.InWorld ? sync.Zone : 0;
            if (currentZone != zone) Build(currentZone);
            Camera view = Camera.main;
            if (view == null) return;
            GeometryUtility.CalculateFrustumPlanes(view, planes);
            foreach (Batch batch in batches)
            {
                // Skips batches whose cell centre is more than 260 units from the camera, compared
                // using squared distances.
                if ((batch.Bounds.center - view.transform.position).sqrMagnitude > 260f * 260f) continue;
                if (!GeometryUtility.TestPlanesAABB(planes, batch.Bounds)) continue;
                // Every batch is drawn with the nature material.
                RenderParams state = new RenderParams(nature)
                {
                    worldBounds = batch.Bounds,
                    shadowCastingMode = ShadowCastingMode.On,
                    receiveShadows = true,
                    camera = view
                };
                Graphics.RenderMeshInstanced(in state, batch.Mesh, 0, batch.Poses);
            }
        }

        private void Build(int currentZone)
        {
            zone = currentZone;
            batches.Clear();
            foreach (GameObject gateway in gateways) Destroy(gateway);
            gateways.Clear();
            Bounds[] solids = WorldObstacles.Read(zone);
            MmoPortal[] portals = WorldPortals.Read(zone);
            // Seeding by zone gives the same layout each time a zone is rebuilt.
            var random = new System.Random(7103 + zone * 101);
            const int Grid = 128;
            // An 8 × 8 grid of 128-unit cells covers 0–1024 on x and z.
            for (int bz = 0; bz < 8; bz++)
            for (int bx = 0; bx < 8; bx++)
            {
                var poses = new List<Matrix4x4>[meshes.Length];
                for (int index = 0; index < poses.Length; index++) poses[index] = new List<Matrix4x4>();
                // The four central cells (bx and bz each 3 or 4) are denser: 12 × 12 points at
                // 10-unit spacing instead of 6 × 6 at 20.
                bool survey = bx is 3 or 4 && bz is 3 or 4;
                int rows = survey ? 12 : 6;
                float pitch = survey ? 10f : 20f;
                for (int z = 0; z < rows; z++)
                for (int x = 0; x < rows; x++)
                {
                    // Each point is jittered by up to 60% of the spacing. In cell bx = 1, column x
                    // = 2 of an outer cell lands between 174 and 186 on x.
                    Vector3 point = new Vector3(bx * Grid + 6f + x * pitch + (float)random.NextDouble() * pitch * 0.6f, 0f,
                        bz * Grid + 6f + z * pitch + (float)random.NextDouble() * pitch * 0.6f);
                    bool clear = true;
                    // Keeps an 18-unit clearing around (512, 512). In the central cells it also
                    // keeps a 14-unit-wide cross clear along x = 512 and z = 512.
                    if ((point - new Vector3(512f, 0f, 512f)).sqrMagnitude < 18f * 18f) clear = false;
                    if (survey && (Mathf.Abs(point.x - 512f) < 7f || Mathf.Abs(point.z - 512f) < 7f)) clear = false;
                    foreach (Bounds solid in solids)
                    {
                        Bounds area = solid;
                        // Obstacles are widened by 6 units on each side (12 in all), so scenery
                        // keeps clear of solids.
                        area.Expand(new Vector3(12f, 20f, 12f));
                        if (area.Contains(point)) clear = false;
                    }
                    // Keeps 14 units clear around each portal rectangle, whose min_y and max_y are
                    // used as z.
                    foreach (MmoPortal record in portals)
                        if (point.x > record.min_x - 14f && point.x < record.max_x + 14f &&
                            point.z > record.min_y - 14f && point.z < record.max_y + 14f) clear = false;
                    if (!clear) continue;
                    // Type and height are drawn only for kept points, so the random sequence
                    // depends on which points were rejected.
                    int type = random.Next(meshes.Length);
                    // Uniform scale: trees get 3.5–5.5, other types 2–4.
                    float height = (type < 2 ? 3.5f : 2f) + (float)random.NextDouble() * 2f;
                    poses[type].Add(Matrix4x4.TRS(point, Quaternion.Euler(0f, (float)random.NextDouble() * 360f, 0f), Vector3.one * height));
                }
                for (int type = 0; type < poses.Length; type++)
                {
                    if (poses[type].Count == 0 || meshes[type] == null) continue;
                    // Bounds are centred on the cell at height 6 and padded 8 units past each
                    // side, 24 units tall, so large instances near an edge are not culled early.
                    batches.Add(new Batch
                    {
                        Mesh = meshes[type],
                        Poses = poses[type].ToArray(),
                        Bounds = new Bounds(new Vector3(bx * Grid + Grid / 2f, 6f, bz * Grid + Grid / 2f), new Vector3(Grid + 16f, 24f, Grid + 16f))
                    });
                }
            }
            if (stone == null || glow == null) return;
            // One portal-gateway marker per authored crossing (presentation only; the
            // server still authorizes every handoff).
            foreach (MmoPortal record in portals)
            {
                // For example, a portal 10 units wide on x and 2 on z counts as horizontal. Its
                // pillars stand 5.6 units either side of the centre along x, and its lintel is 12
                // long.
                Vector3 center = new Vector3((record.min_x + record.max_x) / 2f, 0f, (record.min_y + record.max_y) / 2f);
                bool horizontal = record.max_x - record.min_x > record.max_y - record.min_y;
                Vector3 axis = horizontal ? Vector3.right : Vector3.forward;
                float span = Mathf.Max(record.max_x - record.min_x, record.max_y - record.min_y);
                var holder = new GameObject("Portal arch");
                holder.transform.SetParent(transform, false);
                gateways.Add(holder);
                Prop(holder.transform, center - axis * (span / 2f + 0.6f) + Vector3.up * 2.5f,
                    new Vector3(.8f, 5f, .8f), stone);
                Prop(holder.transform, center + axis * (span / 2f + 0.6f) + Vector3.up * 2.5f,
                    new Vector3(.8f, 5f, .8f), stone);
                Prop(holder.transform, center + Vector3.up * 5.1f, horizontal ? new Vector3(span + 2f, .65f, .8f) : new Vector3(.8f, .65f, span + 2f), stone);
                Prop(holder.transform, center + Vector3.up * 5.5f, new Vector3(.4f, .7f, .4f), glow);
            }
        }

        /// <summary>
        /// Sets the world position after parenting; the collider is removed so the cube is only
        /// visual.
        /// </summary>
        private static void Prop(Transform parent, Vector3 position, Vector3 scale, Material material)
        {
            GameObject prop = GameObject.CreatePrimitive(PrimitiveType.Cube);
            prop.transform.SetParent(parent, false);
            prop.transform.position = position;
            prop.transform.localScale = scale;
            Destroy(prop.GetComponent<Collider>());
            prop.GetComponent<MeshRenderer>().sharedMaterial = material;
        }
    }
}
