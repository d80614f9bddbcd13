// Stand-in for Valheim's Player: the local player, stamina, controls, building, interaction, pickup and save data.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Player
{
    public static Player m_localPlayer;
    static readonly List<Player> s_players = new List<Player>();

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public float m_maxStamina = 50f;
    public float m_staminaRegen = 6f;
    public float m_staminaRegenDelay = 1f;
    public float m_runStaminaDrain = 10f;
    public float m_sneakStaminaDrain = 5f;
    public float m_dodgeStaminaUsage = 10f;
    public float m_autoPickupRange = 2f;
    public float m_maxPlaceDistance = 5f;
    public float m_maxInteractDistance = 5f;
    public int m_baseInventoryHeight = 4;
    public PieceTable m_buildPieces;

    protected float m_stamina = 50f;
    protected float m_staminaRegenTimer;
    protected long m_playerID;
    protected string m_playerName = "";
    protected Skills m_skills;
    protected bool m_pvp;
    protected bool m_crouching;
    protected bool m_run;
    protected bool m_queuedDodge;
    protected float m_dodgeTimer;
    protected Heightmap.Biome m_currentBiome;
    protected float m_biomeTimer;
    protected GameObject m_hovering;
    protected Character m_hoveringCreature;
    protected Piece m_selectedPiece;
    protected IDoodadController m_doodadController;
    protected bool m_attached;
    protected Transform m_attachPoint;
    protected Vector3 m_detachOffset;
    protected bool m_teleporting;
    protected bool m_debugFly;
    protected int m_inventoryHeight;
    protected CraftingStation m_currentStation;
    protected bool m_noPlacementCost;
    protected bool m_enableAutoPickup = true;
    protected readonly HashSet<string> m_knownMaterial = new HashSet<string>();

    protected override void Awake()
    {
        m_faction = Faction.Players;
        base.Awake();
        s_players.Add(this);
        m_skills = GetComponent<Skills>() ?? gameObject.AddComponent<Skills>();
        if (GetMaxHealth() <= 0f) SetMaxHealth(25f);
        m_stamina = m_maxStamina;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public void SetLocalPlayer() => m_localPlayer = this;
    public static List<Player> GetAllPlayers() => s_players;
    public static Player GetPlayer(long playerID) => s_players.Find(p => p.GetPlayerID() == playerID);
    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player best = null;
        foreach (Player p in s_players)
            if (Vector3.Distance(p.transform.position, point) < maxRange && (!best || Vector3.Distance(p.transform.position, point) < Vector3.Distance(best.transform.position, point))) best = p;
        return best;
    }

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name;
        if (ViewValid()) m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID);
    }
    public long GetPlayerID() => ViewValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID, m_playerID) : m_playerID;
    public string GetPlayerName() => m_playerName;
    public override bool IsPlayer() => true;
    public override bool IsPVPEnabled() => m_pvp;
    public void SetPVP(bool enabled) => m_pvp = enabled;
    public override bool IsTeleporting() => m_teleporting;
    public override bool IsDebugFlying() => m_debugFly;
    public override bool InDodge() => m_dodgeTimer > 0f;
    public bool IsCrouching() => m_crouching;
    public override bool IsEncumbered() => m_inventory.GetTotalWeight() > GetMaxCarryWeight();
    /// <summary>
    /// The carry limit is fixed at 300 here. The game starts from 300 and lets status effects raise
    /// it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMaxCarryWeight() => 300f;
    /// <summary>
    /// Both speed factors are always 1 here. The game scales jog and run speed by equipment
    /// movement modifiers, and run speed also by the run skill.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetJogSpeedFactor() => 1f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetRunSpeedFactor() => 1f;

    public bool NoCostCheat() => m_noPlacementCost;
    public void SetNoPlacementCost(bool value) => m_noPlacementCost = value;
    public bool IsMaterialKnown(string sharedName) => m_knownMaterial.Contains(sharedName);
    public void AddKnownItem(ItemDrop.ItemData item) => m_knownMaterial.Add(item.m_shared.m_name);
    public override bool IsDead() => ViewValid() ? m_nview.GetZDO().GetBool(ZDOVars.s_dead) : m_dead;
    protected override void OnDeath()
    {
        if (ViewValid()) m_nview.GetZDO().Set(ZDOVars.s_dead, true);
        base.OnDeath();
        if (this != m_localPlayer || !Game.instance) return;
        CreateTombStone();
        Game.instance.GetPlayerProfile().SavePlayerData(this);
        Game.instance.RequestRespawn(10f, true);
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public Skills GetSkills() => m_skills;
    public override float GetSkillFactor(Skills.SkillType skill) => m_skills ? m_skills.GetSkillFactor(skill) : 0f;
    public override void RaiseSkill(Skills.SkillType skill, float value = 1f) { if (m_skills) m_skills.RaiseSkill(skill, value); }

    public override float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public void AddStamina(float v) => m_stamina = Mathf.Min(m_maxStamina, m_stamina + v);
    public float GetStaminaPercentage() => m_maxStamina > 0f ? m_stamina / m_maxStamina : 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UseStamina(float v)
    {
        if (v <= 0f) return;
        m_stamina = Mathf.Max(0f, m_stamina - v);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool HaveStamina(float amount = 0f) => amount <= 0f ? m_stamina > 0f : m_stamina >= amount;

    void UpdateStamina(float dt)
    {
        if (m_staminaRegenTimer > 0f) { m_staminaRegenTimer -= dt; return; }
        m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * dt);
    }

    /// <summary>Input is read while no menu, console or map has the keyboard.</summary>
    bool TakeInput() => this == m_localPlayer && !InventoryGui.IsVisible() && !Minimap.IsOpen() && !global::Console.IsVisible();

    /// <summary>The local player's frame: input, building, interaction; every player: stamina, pickup, biome, dodge, sneak.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (IsDead()) return;
        // Attached, the player rides along with the attach point (riding is no fall).
        if (m_attached && m_attachPoint) { transform.position = m_attachPoint.position; transform.rotation = m_attachPoint.rotation; m_maxAirAltitude = transform.position.y; }
        float dt = Time.deltaTime;
        bool takeInput = TakeInput();
        UpdateStamina(dt);
        if (this == m_localPlayer)
        {
            if (takeInput) ReadControls();
            FindHoverObject(out m_hovering, out m_hoveringCreature);
            UpdateWearNTearHover();
            UpdatePlacement(takeInput, dt);
            if (takeInput && ZInput.GetButtonDown("Use") && m_hovering) Interact(m_hovering, false, false);
            if (takeInput && ZInput.GetButtonDown("AutoPickup")) m_enableAutoPickup = !m_enableAutoPickup;
            if (m_doodadController != null && !m_doodadController.IsValid()) StopDoodadControl();
        }
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems()) m_knownMaterial.Add(item.m_shared.m_name);
        AutoPickup(dt);
        UpdateBiome(dt);
        UpdateDodge(dt);
        if (m_crouching) OnSneaking(dt);
    }

    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        if (IsDead() || m_attached || IsSwimming() || m_moveDir.sqrMagnitude <= 0f) return;
        float dt = Time.fixedDeltaTime;
        m_running = CheckRun(m_moveDir, dt);
        m_currentSpeed = m_running ? m_runSpeed * GetRunSpeedFactor() : m_crouching ? m_walkSpeed : (m_walkSpeed + m_runSpeed) * 0.5f * GetJogSpeedFactor();
        transform.position += m_moveDir.normalized * (m_currentSpeed * dt);
    }

    void ReadControls()
    {
        var dir = new Vector3((ZInput.GetButton("Right") ? 1 : 0) - (ZInput.GetButton("Left") ? 1 : 0), 0f, (ZInput.GetButton("Forward") ? 1 : 0) - (ZInput.GetButton("Backward") ? 1 : 0));
        Vector3 movedir = dir.sqrMagnitude > 0f ? transform.rotation * dir : Vector3.zero;
        SetControls(movedir, ZInput.GetButtonDown("Attack"), ZInput.GetButton("Attack"), ZInput.GetButtonDown("SecondaryAttack"), ZInput.GetButton("SecondaryAttack"),
            ZInput.GetButtonDown("Block"), ZInput.GetButton("Block"), ZInput.GetButtonDown("Jump"), ZInput.GetButtonDown("Crouch"), ZInput.GetButton("Run"), false, ZInput.GetButtonDown("Dodge"));
    }

    /// <summary>Applies one frame of controls: movement, attacks, jump, crouch toggle, run and dodge.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        if (m_doodadController != null)
        {
            m_doodadController.ApplyControlls(movedir, transform.forward, run, autoRun, blockHold);
            m_moveDir = Vector3.zero;
            return;
        }
        m_moveDir = movedir;
        m_run = run;
        if (crouch) m_crouching = !m_crouching;
        if (jump) Jump();
        if (dodge) m_queuedDodge = true;
        if (attack && !InPlaceMode()) StartAttack(null, false);
        if (secondaryAttack && !InPlaceMode()) StartAttack(null, true);
    }

    /// <summary>Running costs stamina per second; it stops when the stamina runs out.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckRun(Vector3 moveDir, float dt)
    {
        if (!m_run || moveDir.sqrMagnitude <= 0f || m_crouching || IsEncumbered() || InDodge()) return false;
        if (!HaveStamina()) return false;
        UseStamina(m_runStaminaDrain * dt);
        RaiseSkill(Skills.SkillType.Run, dt);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateDodge(float dt)
    {
        if (m_dodgeTimer > 0f) m_dodgeTimer -= dt;
        if (!m_queuedDodge) return;
        m_queuedDodge = false;
        if (InDodge() || !IsOnGround() || IsEncumbered() || !HaveStamina(m_dodgeStaminaUsage)) return;
        UseStamina(m_dodgeStaminaUsage);
        m_dodgeTimer = 0.7f;
        Vector3 dir = m_moveDir.sqrMagnitude > 0f ? m_moveDir.normalized : transform.forward;
        // The dodge shifts the player 3 units at once. The game plays a dodge roll that carries
        // the player over time.
        transform.position += dir * 3f;
    }

    /// <summary>Sneaking while moving drains stamina; with none left the player stands up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSneaking(float dt)
    {
        if (m_moveDir.sqrMagnitude <= 0f) return;
        UseStamina(m_sneakStaminaDrain * dt);
        if (!HaveStamina()) m_crouching = false;
        else RaiseSkill(Skills.SkillType.Sneak, dt);
    }

    /// <summary>Notes the biome under the player every second.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateBiome(float dt)
    {
        m_biomeTimer += dt;
        if (m_biomeTimer < 1f && m_currentBiome != Heightmap.Biome.None) return;
        m_biomeTimer = 0f;
        m_currentBiome = Heightmap.FindBiome(transform.position);
    }
    public Heightmap.Biome GetCurrentBiome() => m_currentBiome != Heightmap.Biome.None ? m_currentBiome : Heightmap.FindBiome(transform.position);

    /// <summary>Pulls item drops within the pickup range into the inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AutoPickup(float dt)
    {
        // Drops in range are taken at once here. The game first draws them toward the player and
        // picks them up only when they are close.
        if (IsTeleporting() || !m_enableAutoPickup || !ViewValid() && this != m_localPlayer) return;
        foreach (ItemDrop drop in Object.FindObjectsOfType<ItemDrop>())
        {
            if (!drop || !drop.m_autoPickup || Vector3.Distance(drop.transform.position, transform.position + Vector3.up) > m_autoPickupRange) continue;
            if (!m_inventory.CanAddItem(drop.m_itemData)) continue;
            Pickup(drop.gameObject);
        }
    }

    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go ? go.GetComponent<ItemDrop>() : null;
        if (!drop || !m_inventory.CanAddItem(drop.m_itemData)) return false;
        if (!m_inventory.AddItem(drop.m_itemData)) return false;
        AddKnownItem(drop.m_itemData);
        if (ZNetScene.instance && go.GetComponent<ZNetView>()) ZNetScene.instance.Destroy(go);
        else Object.Destroy(go);
        return true;
    }

    /// <summary>Remembers the bag's height so a load rebuilds the bag at that size.</summary>
    public void SetInventorySize(int height) => m_inventoryHeight = height;

    // Hover and interaction

    /// <summary>The nearest interactable object or creature within reach in front of the player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FindHoverObject(out GameObject hover, out Character hoverCreature)
    {
        hover = null;
        hoverCreature = null;
        float best = m_maxInteractDistance;
        Vector3 eye = transform.position + Vector3.up;
        foreach (MonoBehaviour b in Object.FindObjectsOfType<MonoBehaviour>())
        {
            if (!(b is Hoverable || b is Interactable) && !(b is Character)) continue;
            if (b == this || b.transform.IsChildOf(transform)) continue;
            Vector3 offset = b.transform.position - eye;
            float d = offset.magnitude;
            if (d >= best || Vector3.Dot(offset, transform.forward) < -0.01f) continue;
            best = d;
            hover = b.gameObject;
            hoverCreature = b as Character;
        }
    }

    public GameObject GetHoverObject() => m_hovering;
    public Character GetHoverCreature() => m_hoveringCreature;
    public Piece GetHoveringPiece() => m_hovering ? m_hovering.GetComponentInParent<Piece>() : null;

    /// <summary>
    /// The body is empty here. The game uses this step to show the hovered piece's wear and support
    /// while building.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWearNTearHover() { }

    /// <summary>Uses the interactable on the object or its parents.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(GameObject go, bool hold, bool alt)
    {
        if (!go || InAttack() || InDodge()) return;
        Interactable target = go.GetComponentInParent<Interactable>();
        if (target == null) return;
        Component c = target as Component;
        if (c && Vector3.Distance(c.transform.position, transform.position) > m_maxInteractDistance + 2f) return;
        target.Interact(this, hold, alt);
    }

    // Doodads and attaching

    public IDoodadController GetDoodadController() => m_doodadController;
    public void StartDoodadControl(IDoodadController shipControl) => m_doodadController = shipControl;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopDoodadControl()
    {
        if (m_doodadController == null) return;
        IDoodadController controller = m_doodadController;
        m_doodadController = null;
        if (controller.IsValid()) controller.OnUseStop(this);
        if (m_attached) AttachStop();
    }

    public override bool IsAttached() => m_attached;
    public bool IsAttachedToShip() => m_attached && m_attachPoint && m_attachPoint.GetComponentInParent<Ship>();
    public Ship GetStandingOnShip() => Ship.GetShipAt(transform.position);
    public Ship GetControlledShip() => m_doodadController?.GetControlledComponent() as Ship;
    public Transform GetAttachPoint() => m_attachPoint;
    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset)
    {
        m_attached = true;
        m_attachPoint = attachPoint;
        m_detachOffset = detachOffset;
        if (hideWeapons) HideHandItems();
        transform.position = attachPoint.position;
        transform.rotation = attachPoint.rotation;
    }
    public void AttachStop()
    {
        if (!m_attached) return;
        if (m_attachPoint) transform.position = m_attachPoint.TransformPoint(m_detachOffset);
        m_attached = false;
        m_attachPoint = null;
        ShowHandItems();
    }

    // Building

    public bool InPlaceMode() => m_buildPieces != null;
    public Piece GetSelectedPiece() => InPlaceMode() ? m_selectedPiece : null;
    /// <summary>Selects the build piece that the next attack places.</summary>
    public void SetSelectedPiece(Piece piece) => m_selectedPiece = piece;

    /// <summary>With a build tool in hand the attack button places the selected piece where the player looks.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacement(bool takeInput, float dt)
    {
        ItemDrop.ItemData tool = GetRightItem();
        m_buildPieces = tool != null ? tool.m_shared.m_buildPieces : null;
        if (!InPlaceMode()) { m_selectedPiece = null; return; }
        if (m_selectedPiece && !m_buildPieces.m_pieces.Contains(m_selectedPiece.gameObject)) m_selectedPiece = null;
        if (!takeInput || !ZInput.GetButtonDown("Attack") || !m_selectedPiece) return;
        if (m_selectedPiece.m_repairPiece) { Repair(tool, m_selectedPiece); return; }
        if (TryPlacePiece(m_selectedPiece) && !NoCostCheat()) UseStamina(tool.m_shared.m_attack != null ? tool.m_shared.m_attack.m_attackStamina : 0f);
    }

    /// <summary>
    /// The point is fixed at most 2 units ahead of the player, at ground height. The game raycasts
    /// from the camera to where the player aims.
    /// </summary>
    public Vector3 GetPlacementPoint()
    {
        Vector3 point = transform.position + transform.forward * Mathf.Min(2f, m_maxPlaceDistance);
        if (ZoneSystem.instance) point.y = ZoneSystem.instance.GetGroundHeight(point);
        return point;
    }

    /// <summary>Places the piece when the player has its resources, then pays them.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        if (!piece) return false;
        if (!NoCostCheat() && !HaveRequirements(piece))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        GameObject placed = Object.Instantiate(piece.gameObject, GetPlacementPoint(), transform.rotation);
        Piece placedPiece = placed.GetComponent<Piece>();
        if (placedPiece) placedPiece.SetCreator(GetPlayerID());
        if (!NoCostCheat()) ConsumeResources(piece.m_resources, 0, -1, 1);
        return true;
    }

    public bool HaveRequirements(Piece piece)
    {
        if (piece.m_resources == null) return true;
        foreach (Piece.Requirement req in piece.m_resources)
            if (req.m_resItem && req.m_amount > 0 && m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.m_amount) return false;
        return true;
    }

    /// <summary>Takes each requirement's amount (for the quality level) out of the inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        if (requirements == null) return;
        foreach (Piece.Requirement req in requirements)
        {
            if (!req.m_resItem) continue;
            int amount = req.GetAmount(qualityLevel) * multiplier;
            if (amount > 0) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality);
        }
    }

    /// <summary>Repairs the hovered piece's wear.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Repair(ItemDrop.ItemData toolItem, Piece repairPiece)
    {
        Piece hovered = GetHoveringPiece();
        WearNTear wear = hovered ? hovered.GetComponent<WearNTear>() : null;
        if (wear && wear.Repair()) Message(MessageHud.MessageType.TopLeft, "$msg_repaired");
    }

    /// <summary>A piece may be removed unless it is not placed by a player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckCanRemovePiece(Piece piece) => piece && piece.m_canBeRemoved;

    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    /// <summary>
    /// This always returns false because nothing is queued here. In the game, equipping can take
    /// time, and queued equip actions are reported by this method.
    /// </summary>
    public bool IsEquipActionQueued(ItemDrop.ItemData item) => false;

    // Save data

    public void Save(ZPackage pkg)
    {
        pkg.Write(1);
        pkg.Write(GetMaxHealth());
        pkg.Write(GetHealth());
        pkg.Write(m_stamina);
        pkg.Write(Mathf.Max(m_inventoryHeight, m_inventory.GetHeight()));
        m_inventory.Save(pkg);
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> pair in m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        m_skills.Save(pkg);
        pkg.Write(m_knownMaterial.Count);
        foreach (string material in m_knownMaterial) pkg.Write(material);
    }

    public void Load(ZPackage pkg)
    {
        pkg.ReadInt();
        SetMaxHealth(pkg.ReadSingle());
        float health = pkg.ReadSingle();
        SetHealth(health > 0f ? health : GetMaxHealth());      // a character saved at its death comes back whole
        m_stamina = pkg.ReadSingle();
        m_inventoryHeight = pkg.ReadInt();
        if (m_inventoryHeight > 0 && m_inventoryHeight != m_inventory.GetHeight()) m_inventory = new Inventory("Inventory", null, m_inventory.GetWidth(), m_inventoryHeight);
        m_inventory.Load(pkg);
        DropInvalidItems();
        m_customData.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) m_customData[pkg.ReadString()] = pkg.ReadString();
        m_skills.Load(pkg);
        m_knownMaterial.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) m_knownMaterial.Add(pkg.ReadString());
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray()) if (item.m_equipped) { item.m_equipped = false; EquipItem(item, false); }
    }
}
