// Stand-in for Valheim's vanilla building art: the wood pieces' logs, planks, roof, gate door and snap points with their meshes and materials by name, their usage; the bow's arrow and the stonecutter's iron cost.
using System.Linq;
using UnityEngine;

static partial class VanillaPrefabs
{
    // The game's structural usage bits (walls, floors, roofs, doors): what marks a plain building piece.
    const Piece.UsageTagFlags StructureUsage = (Piece.UsageTagFlags)(32 | 64 | 131072);

    // Building pieces: prefab, English name, material name (fresh, "_worn", "_broken"), health.
    static readonly (string Prefab, string Name, string Material, float Health)[] BuildingArt =
    {
        ("woodwall", "Wood wall", "woodwall", 400f), ("wood_floor", "Wood floor", "wood_floor", 400f),
        ("wood_floor_1x1", "Wood floor 1x1", "wood_floor", 300f), ("wood_roof_top", "Wood roof top", "RoofThatch", 300f),
        ("wood_beam", "Wood beam", "wood_beam", 400f), ("wood_fence", "Wood fence", "wood_pole", 200f),
        ("stake_wall", "Stakewall", "stake", 600f), ("wood_wall_log", "Core wood log wall", "logwall", 700f),
        ("wood_gate", "Wood gate", "fence_gate", 400f),
    };

    static partial void BuildBuilding()
    {
        UnityEngine.Mesh log = LogMesh();
        foreach (var row in BuildingArt)
        {
            GameObject go = others[row.Prefab];
            Piece piece = go.GetComponent<Piece>();
            piece.m_usage |= StructureUsage;
            Localization.instance.AddWord(piece.m_name, row.Name);
            WearNTear wear = go.GetComponent<WearNTear>();
            wear.m_health = row.Health;
            wear.m_new ??= go.transform.Find("new")?.gameObject ?? Child(go, "new");
            wear.m_worn ??= Child(go, "worn");
            wear.m_broken ??= Child(go, "broken");
            Paint(wear.m_new, Art(row.Material));
            Paint(wear.m_worn, Art(row.Material + "_worn"));
            Paint(wear.m_broken, Art(row.Material + "_broken"));
            go.AddComponent<BoxCollider>().size = new Vector3(2f, 2f, 0.2f);
        }

        // Round logs: the fence's and the log wall's fresh art is the vertical log.
        foreach (string name in new[] { "wood_fence", "wood_wall_log" })
        {
            WearNTear wear = others[name].GetComponent<WearNTear>();
            wear.m_new.GetComponent<MeshFilter>().sharedMesh = log;
            wear.m_worn.GetComponent<MeshFilter>().sharedMesh = log;
        }

        // The wall snaps at its four corners.
        foreach (Vector3 corner in new[] { new Vector3(-1f, -1f, 0f), new Vector3(1f, -1f, 0f), new Vector3(-1f, 1f, 0f), new Vector3(1f, 1f, 0f) })
        {
            GameObject snap = Child(others["woodwall"], "_snappoint");
            snap.transform.localPosition = corner;
            snap.tag = "snappoint";
            snap.SetActive(false);
        }

        // The beam and the floor planks: storage is modelled from these parts.
        others["wood_beam"].GetComponent<WearNTear>().m_new.GetComponent<MeshFilter>().sharedMesh = UnityEngine.Mesh.Box("wood_beam", new Vector3(2f, 0.2f, 0.2f));
        GameObject floor = others["wood_floor_1x1"].GetComponent<WearNTear>().m_new;
        for (int i = 1; i <= 8; i++)
        {
            GameObject plank = Mesh(Child(floor, $"plank ({i})"), "plank");
            plank.GetComponent<MeshFilter>().sharedMesh = UnityEngine.Mesh.Box("plank", new Vector3(1f, 0.1f, 0.125f));
            plank.GetComponent<MeshRenderer>().sharedMaterial = Art("wood_floor");
            plank.transform.localPosition = new Vector3(0f, 0f, (i - 4.5f) * 0.125f);
        }

        // The thatch roof: one combined mesh per wear state and two sloped roof colliders.
        WearNTear roof = others["wood_roof_top"].GetComponent<WearNTear>();
        foreach (GameObject state in new[] { roof.m_new, roof.m_worn })
        {
            GameObject combined = Mesh(Child(state, "_Combined Mesh [high]"), "wood_roof_top");
            combined.GetComponent<MeshFilter>().sharedMesh = UnityEngine.Mesh.Box("wood_roof_top", new Vector3(2f, 0.5f, 2f));
            combined.GetComponent<MeshRenderer>().sharedMaterial = Art(state == roof.m_new ? "RoofThatch" : "RoofThatch_worn");
        }
        foreach (float side in new[] { -1f, 1f })
        {
            GameObject slope = Child(others["wood_roof_top"], "roof");
            slope.tag = "roof";
            slope.transform.localPosition = new Vector3(0f, 0f, side * 0.5f);
            slope.transform.localRotation = Quaternion.Euler(side * 26.5f, 0f, 0f);
            slope.AddComponent<BoxCollider>().size = new Vector3(2f, 0.1f, 1.1f);
        }

        // The gate's swinging door hinges 0.8 m right of centre.
        GameObject gate = others["wood_gate"];
        GameObject door = Child(gate, "door");
        door.transform.localPosition = new Vector3(0.8f, 0f, 0f);
        BoxCollider leaf = door.AddComponent<BoxCollider>();
        leaf.center = new Vector3(-0.8f, 0f, 0f);
        leaf.size = new Vector3(1.6f, 2f, 0.1f);
        Mesh(Child(door, "gate"), "wood_gate").GetComponent<MeshRenderer>().sharedMaterial = Art("fence_gate");

        // The bow shoots an arrow.
        GameObject arrow = Net("bow_projectile");
        arrow.AddComponent<Projectile>();
        Attack shot = Drop("Bow").m_itemData.m_shared.m_attack;
        shot.m_attackType = Attack.AttackType.Projectile;
        shot.m_attackProjectile = arrow;

        Drop("Iron").GetComponentInChildren<MeshRenderer>(true).sharedMaterial = Art("Iron");
        others["piece_stonecutter"].GetComponent<Piece>().m_resources = new[]
        {
            new Piece.Requirement { m_resItem = Drop("Wood"), m_amount = 10, m_recover = true },
            new Piece.Requirement { m_resItem = Drop("Iron"), m_amount = 2, m_recover = true },
        };
    }

    static void Paint(GameObject state, Material material)
    {
        if (!state.GetComponent<MeshFilter>()) Mesh(state, state.transform.parent.name);
        state.GetComponent<MeshRenderer>().sharedMaterial = material;
    }

    static Material Art(string name) => new Material(Shader.Find("Custom/Piece")) { name = name, mainTexture = new Texture2D(4, 4) { name = name } };

    // A 2 m log along local z, eight-sided, 0.15 m round, its pivot at the foot.
    static UnityEngine.Mesh LogMesh()
    {
        var ring = Enumerable.Range(0, 8).Select(i => new Vector3(Mathf.Cos(i * Mathf.PI / 4f) * 0.15f, Mathf.Sin(i * Mathf.PI / 4f) * 0.15f, 0f)).ToArray();
        var mesh = new UnityEngine.Mesh { name = "VerticalLog" };
        mesh.vertices = ring.Concat(ring.Select(v => v + Vector3.forward * 2f)).ToArray();
        mesh.triangles = Enumerable.Range(0, 8).SelectMany(i => new[] { i, (i + 1) % 8, i + 8, (i + 1) % 8, (i + 1) % 8 + 8, i + 8 }).ToArray();
        return mesh;
    }
}
