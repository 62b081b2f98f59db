/*
 * The example's small stand-in world, built the way the game's scene would hold it: flat ground, the
 * game's singletons, item and piece prefabs (each item with its icon in one atlas), the local player
 * with a few items, a worn axe (with a secondary attack) and a guardian power, four chests with a sign
 * above each, a workbench with two recipes and a fermenter in a roofed hut, a smelter, a fire, an oven, a
 * beehive and a sap collector, a bit of floor and wall, a door, two portals, a tilled patch to sow,
 * raspberry bushes, a wolf, a stone to pick up, a mound to level, a walled shelter, the camera and the
 * HUD. The tests build the same world.
 *
 * Layout (y is up; the ground is flat at y = 0 from -64 to 64 in x and z, but for the mound):
 *   player "Ragnar" (id 1001)       (0, 0, 0), facing +z; carries Wood, BreadDough x4 and MeadBase x2 among the rest
 *   chest with sign "Building"      chest (1.5, 0, 1.5), sign (1.5, 1.5, 1.5): Wood x30, Stone x20
 *   chest with sign "Food"          chest (-4, 0, 4), sign (-4, 1.5, 4): Resin x10, CookedMeat x3
 *   chest with sign "Smelting"      chest (2.5, 0, 3.5), sign (2.5, 1.5, 3.5): CopperOre x10, Coal x10
 *   chest with sign "Neighbour"     chest (-6, 0, 2), sign (-6, 1.5, 2): Copper x5, Raspberry x8; owned by another
 *                                   session (peer 2), which hands it over when asked unless it has it open
 *                                   (the console command "neighbour open" or "neighbour close")
 *   smelter (CopperOre to Copper)   (0, 0, 3.5), a bar every 3 s on Coal; its ore, fuel and empty switches at eye
 *                                   height 2.35 m in front of the player, who aims at the ore switch
 *   workbench (AxeStone, Hammer)    (-3, 0, -2), its roof check point 1.2 m up; crafts under the hut's roof
 *   fermenter (MeadBase to Mead)    (-4.6, 0, -2), ready 5 s after it is filled; in reach from (-3, 0, -0.8)
 *   hut                             walls (-5.6, 0, -2) turned 90 degrees, (-4.5, 0, -3.4) and (-2.5, 0, -3.4);
 *                                   on them a roof (-3.5, 2, -2.2), 4.6 by 2.6 m, over the bench and fermenter
 *   campfire (burns Wood)           (-6.5, 0, 1)
 *   stone oven                      (-8, 0, 2.6), BreadDough to Bread in 3 s on Wood of its own; its food and fuel
 *                                   switches at eye height on its south face, at x -8.3 and -7.7
 *   beehive, sap collector          (-8, 0, -0.6) and (-9.5, 0, 1): a unit of Honey or Sap every 3 s; the
 *                                   fire, oven, beehive and sap collector are all in reach from (-8, 0, 1)
 *   door (closed)                   (0, 0, -1.5), behind the player, within reach open or shut
 *   floor and wall                  floors (6, 0, 6) and (8, 0, 6) with a snap point at each corner, the second
 *                                   worn to 40 %; wall (6, 0.2, 6.9) standing on the first floor,
 *                                   a second wall (6, 2.2, 6.9) held up by the first alone
 *   portal tagged "home"            (-2.5, 0, 1.5), within reach; its twin, also "home", at (30, 0, 30)
 *   raspberry bushes                (-6, 0, -5), (-7, 0, -6.5), (-5.5, 0, -7.5)
 *   tilled patch                    radius 2 about (4, 0, -4); the player's cultivator sows carrot seeds there
 *   wolf, hostile, eats cooked meat (10, 0, -6)
 *   loose stone to pick up          (-8, 0, -8)
 *   camera                          (0, 2, -4), looking at the player
 *   mound                           1.5 m high, radius 3 about (14, 0, 0); the player's hoe and pickaxe level it
 *   shelter                         wood walls all round the square (16, -24) to (24, -16), nothing inside
 */
using System.Collections.Generic;
using UnityEngine;

public static class ExampleWorld
{
    public static void Build()
    {
        // The game's singletons, the networked ones first: every networked object needs them.
        var main = new GameObject("_GameMain");
        main.AddComponent<ZNet>();
        main.AddComponent<ZNetScene>();
        main.AddComponent<ZoneSystem>();
        main.AddComponent<Pathfinding>();
        EnvMan env = main.AddComponent<EnvMan>();
        env.AddEnvironment(new EnvMan.EnvEntry { m_name = "Clear" });
        env.SetEnvironment("Clear");
        env.SetTimeOfDay(1, 0.4f);
        main.AddComponent<ObjectDB>();
        main.AddComponent<Game>().SetPlayerProfile(new PlayerProfile("Ragnar", 1001L));
        main.AddComponent<InventoryGui>();
        main.AddComponent<Minimap>();
        main.AddComponent<Chat>();
        // The HUD: its canvas holds the message centre text, and the agent's status line beside it.
        var hud = new GameObject("_Hud");
        hud.AddComponent<Canvas>();
        hud.AddComponent<Hud>();
        hud.AddComponent<MessageHud>();

        Heightmap.Create(Vector3.zero, 128, 1f, Ground);
        s_icons = new Texture2D(IconCells * IconSize, IconSize, TextureFormat.RGBA32, false);

        // Items.
        GameObject wood = ItemPrefab("Wood", "Wood", ItemDrop.ItemData.ItemType.Material, 50, 2f);
        GameObject stone = ItemPrefab("Stone", "Stone", ItemDrop.ItemData.ItemType.Material, 50, 2f);
        GameObject resin = ItemPrefab("Resin", "Resin", ItemDrop.ItemData.ItemType.Material, 50, 0.3f);
        GameObject meat = ItemPrefab("CookedMeat", "Cooked meat", ItemDrop.ItemData.ItemType.Consumable, 20, 1f);
        ItemDrop.ItemData.SharedData food = meat.GetComponent<ItemDrop>().m_itemData.m_shared;
        food.m_food = 30f;
        food.m_foodStamina = 10f;
        food.m_foodBurnTime = 1200f;
        GameObject axe = ItemPrefab("AxeStone", "Stone axe", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 2f);
        ItemDrop.ItemData.SharedData axeData = axe.GetComponent<ItemDrop>().m_itemData.m_shared;
        axeData.m_useDurability = true;
        axeData.m_attack.m_attackAnimation = "swing_axe";
        axeData.m_secondaryAttack.m_attackAnimation = "swing_axe_secondary";
        GameObject hammer = ItemPrefab("Hammer", "Hammer", ItemDrop.ItemData.ItemType.Tool, 1, 2f);
        hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_useDurability = true;
        GameObject seeds = ItemPrefab("CarrotSeeds", "Carrot seeds", ItemDrop.ItemData.ItemType.Material, 100, 0.1f);
        GameObject cultivator = ItemPrefab("Cultivator", "Cultivator", ItemDrop.ItemData.ItemType.Tool, 1, 2f);
        GameObject ore = ItemPrefab("CopperOre", "Copper ore", ItemDrop.ItemData.ItemType.Material, 30, 10f);
        GameObject coal = ItemPrefab("Coal", "Coal", ItemDrop.ItemData.ItemType.Material, 50, 2f);
        GameObject copper = ItemPrefab("Copper", "Copper", ItemDrop.ItemData.ItemType.Material, 30, 10f);
        GameObject raspberry = ItemPrefab("Raspberry", "Raspberries", ItemDrop.ItemData.ItemType.Consumable, 50, 0.1f);
        GameObject dough = ItemPrefab("BreadDough", "Bread dough", ItemDrop.ItemData.ItemType.Material, 20, 1f);
        GameObject bread = ItemPrefab("Bread", "Bread", ItemDrop.ItemData.ItemType.Consumable, 20, 0.5f);
        GameObject meadBase = ItemPrefab("MeadBase", "Mead base", ItemDrop.ItemData.ItemType.Material, 10, 1f);
        GameObject mead = ItemPrefab("Mead", "Mead", ItemDrop.ItemData.ItemType.Consumable, 10, 1f);
        GameObject honey = ItemPrefab("Honey", "Honey", ItemDrop.ItemData.ItemType.Consumable, 50, 0.2f);
        GameObject sap = ItemPrefab("Sap", "Sap", ItemDrop.ItemData.ItemType.Material, 50, 0.5f);

        // Pieces: what the hammer builds, and the rest of what stands in the world.
        GameObject floor = PiecePrefab("wood_floor", "Wood floor", new Vector3(2f, 0.2f, 2f), wood, 2);
        // The floor's corners are its snap points, counted round from (-1, -1): a floor connects to another by one of them.
        foreach (Vector3 corner in new[] { new Vector3(-1f, 0f, -1f), new Vector3(1f, 0f, -1f), new Vector3(1f, 0f, 1f), new Vector3(-1f, 0f, 1f) })
        {
            GameObject snap = StandInHost.NewPrefab("snappoint");
            snap.tag = "snappoint";
            snap.transform.SetParent(floor.transform, false);
            snap.transform.localPosition = corner;
        }
        GameObject wall = PiecePrefab("wood_wall", "Wood wall", new Vector3(2f, 2f, 0.2f), wood, 2);
        GameObject bench = PiecePrefab("piece_workbench", "Workbench", new Vector3(1.5f, 1f, 1f), wood, 10);
        CraftingStation station = bench.AddComponent<CraftingStation>();
        station.m_name = "$piece_workbench";
        station.m_hasCraftTab = true;
        station.m_roofCheckPoint = PointOn(bench, new Vector3(0f, 1.2f, 0f));
        Localization.instance.AddWord("piece_workbench", "Workbench");
        GameObject chest = PiecePrefab("piece_chest_wood", "Chest", new Vector3(1f, 0.8f, 0.6f), wood, 10);
        Container box = chest.AddComponent<Container>();
        box.m_name = "Chest";
        box.m_width = 5;
        box.m_height = 2;
        GameObject sign = NetPrefab("sign");
        sign.AddComponent<Piece>().m_name = "Sign";
        sign.AddComponent<Sign>();
        GameObject door = PiecePrefab("wood_door", "Wood door", new Vector3(1.2f, 2f, 0.2f), wood, 4);
        door.AddComponent<Door>().m_doorObject = door;
        GameObject portal = PiecePrefab("portal_wood", "Portal", new Vector3(2f, 2.5f, 0.4f), wood, 20);
        portal.AddComponent<TeleportWorld>();
        GameObject smelterPiece = PiecePrefab("smelter", "Smelter", new Vector3(1.5f, 1.8f, 1.5f), stone, 20);
        Smelter smelter = smelterPiece.AddComponent<Smelter>();
        smelter.m_name = "$piece_smelter";
        Localization.instance.AddWord("piece_smelter", "Smelter");
        smelter.m_fuelItem = coal.GetComponent<ItemDrop>();
        smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = ore.GetComponent<ItemDrop>(), m_to = copper.GetComponent<ItemDrop>() });
        smelter.m_secPerProduct = 3f;
        smelter.m_addOreSwitch = SwitchOn(smelterPiece, new Vector3(0f, 1.6f, -0.95f));
        smelter.m_addWoodSwitch = SwitchOn(smelterPiece, new Vector3(0.45f, 1.6f, -0.95f));
        smelter.m_emptyOreSwitch = SwitchOn(smelterPiece, new Vector3(-0.45f, 1.6f, -0.95f));
        // The aperture: a trigger deeper than the frame, so walking up to the frame steps into it.
        GameObject aperture = StandInHost.NewPrefab("trigger");
        aperture.layer = LayerMask.NameToLayer("Ignore Raycast");
        aperture.transform.SetParent(portal.transform, false);
        BoxCollider inside = aperture.AddComponent<BoxCollider>();
        inside.isTrigger = true;
        inside.size = new Vector3(1.6f, 2f, 2f);
        inside.center = new Vector3(0f, 1f, 0f);
        aperture.AddComponent<TeleportWorldTrigger>();
        // The hammer's repair entry, and a bush to pick raspberries from.
        GameObject repair = StandInHost.NewPrefab("Repair");
        repair.AddComponent<Piece>().m_repairPiece = true;
        GameObject bush = NetPrefab("RaspberryBush");
        BoxCollider leaves = bush.AddComponent<BoxCollider>();
        leaves.size = new Vector3(0.8f, 1f, 0.8f);
        leaves.center = new Vector3(0f, 0.5f, 0f);
        bush.AddComponent<Pickable>().m_itemPrefab = raspberry;

        var table = StandInHost.NewPrefab("_HammerPieceTable").AddComponent<PieceTable>();
        table.m_pieces = new List<GameObject> { floor, repair };
        hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
        // What the cultivator sows: a sapling that needs tilled ground and half a metre of room.
        GameObject sapling = NetPrefab("sapling_carrot");
        Piece sown = sapling.AddComponent<Piece>();
        sown.m_name = "Carrot sapling";
        sown.m_cultivatedGroundOnly = true;
        sown.m_resources = new[] { new Piece.Requirement { m_resItem = seeds.GetComponent<ItemDrop>(), m_amount = 1 } };
        sapling.AddComponent<Plant>().m_growRadius = 0.5f;
        var sowTable = StandInHost.NewPrefab("_CultivatorPieceTable").AddComponent<PieceTable>();
        sowTable.m_pieces = new List<GameObject> { sapling };
        cultivator.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = sowTable;
        AddRecipe(axe, station, wood, 5);
        AddRecipe(hammer, station, wood, 3);

        // The local player, with a worn axe in hand and a guardian power chosen.
        GameObject playerPrefab = NetPrefab("Player");
        playerPrefab.layer = LayerMask.NameToLayer("character");
        playerPrefab.AddComponent<CapsuleCollider>().center = new Vector3(0f, 1f, 0f);
        playerPrefab.AddComponent<Player>();
        Player player = Object.Instantiate(playerPrefab, Vector3.zero, Quaternion.identity).GetComponent<Player>();
        Inventory inv = player.GetInventory();
        inv.AddItem(wood, 20);
        inv.AddItem(stone, 10);
        inv.AddItem(meat, 5);
        ItemDrop.ItemData axeItem = inv.AddItem(axe, 1);
        axeItem.m_durability = 60f;
        player.EquipItem(axeItem);
        inv.AddItem(hammer, 1).m_durability = 80f;
        inv.AddItem(seeds, 20);
        inv.AddItem(cultivator, 1);
        inv.AddItem(dough, 4);
        inv.AddItem(meadBase, 2);
        player.SetGuardianPower(new StatusEffect { name = "GP_Swift", m_name = "$se_swift", m_cooldown = 600f });
        Localization.instance.AddWord("se_swift", "Swift");

        PlaceChest(chest, sign, new Vector3(1.5f, 0f, 1.5f), "Building", (wood, 30), (stone, 20));
        PlaceChest(chest, sign, new Vector3(-4f, 0f, 4f), "Food", (resin, 10), (meat, 3));
        PlaceChest(chest, sign, new Vector3(2.5f, 0f, 3.5f), "Smelting", (ore, 10), (coal, 10));
        var peer = new ZNetPeer(2L);
        ZNet.instance.m_peers.Add(peer);
        Container neighbour = PlaceChest(chest, sign, new Vector3(-6f, 0f, 2f), "Neighbour", (copper, 5), (raspberry, 8));
        neighbour.View().GetZDO().SetOwner(peer.m_uid);
        new Terminal.ConsoleCommand("neighbour", "open or close: the other session's player opens or closes its chest",
            args => peer.SetOpen(neighbour, args.Args.Length < 2 || args.Args[1] != "close"));
        Object.Instantiate(smelterPiece, new Vector3(0f, 0f, 3.5f), Quaternion.identity);
        Object.Instantiate(bench, new Vector3(-3f, 0f, -2f), Quaternion.identity);
        Hut(wall, wood, meadBase, mead);
        Kitchen(wood, stone, dough, bread, honey, sap);
        Object.Instantiate(floor, new Vector3(6f, 0f, 6f), Quaternion.identity);
        Object.Instantiate(floor, new Vector3(8f, 0f, 6f), Quaternion.identity).GetComponent<WearNTear>().ApplyDamage(60f);
        Object.Instantiate(wall, new Vector3(6f, 0.2f, 6.9f), Quaternion.identity);
        Object.Instantiate(wall, new Vector3(6f, 2.2f, 6.9f), Quaternion.identity);
        Object.Instantiate(door, new Vector3(0f, 0f, -1.5f), Quaternion.identity);
        Object.Instantiate(portal, new Vector3(-2.5f, 0f, 1.5f), Quaternion.identity).GetComponent<TeleportWorld>().SetText("home");
        Object.Instantiate(portal, new Vector3(30f, 0f, 30f), Quaternion.identity).GetComponent<TeleportWorld>().SetText("home");
        foreach (Vector3 at in new[] { new Vector3(-6f, 0f, -5f), new Vector3(-7f, 0f, -6.5f), new Vector3(-5.5f, 0f, -7.5f) })
            Object.Instantiate(bush, at, Quaternion.identity);
        TerrainComp.ApplyToAll(new Vector3(4f, 0f, -4f), new TerrainOp.Settings { m_cultivate = true, m_paintRadius = 2f });

        GameObject wolf = NetPrefab("Wolf");
        wolf.layer = LayerMask.NameToLayer("character");
        wolf.AddComponent<CapsuleCollider>().center = new Vector3(0f, 0.5f, 0f);
        wolf.AddComponent<Character>().m_name = "Wolf";
        wolf.AddComponent<MonsterAI>().m_consumeItems.Add(meat.GetComponent<ItemDrop>());
        wolf.AddComponent<Tameable>();
        Object.Instantiate(wolf, new Vector3(10f, 0f, -6f), Quaternion.identity);
        GameObject loose = NetPrefab("Pickable_Stone");
        loose.AddComponent<Pickable>().m_itemPrefab = stone;
        Object.Instantiate(loose, new Vector3(-8f, 0f, -8f), Quaternion.identity);

        var eye = new GameObject("_GameCamera") { tag = "MainCamera" };
        eye.transform.position = new Vector3(0f, 2f, -4f);
        eye.AddComponent<Camera>();
        Groundwork(inv, wall);
    }

    // The workbench's hut: a roof on a wall to the west and two to the south, over the bench and a fermenter
    // beside it that turns mead base into mead in a few seconds; both check their roof and cover.
    private static void Hut(GameObject wall, GameObject wood, GameObject meadBase, GameObject mead)
    {
        Object.Instantiate(wall, new Vector3(-5.6f, 0f, -2f), Quaternion.Euler(0f, 90f, 0f));
        Object.Instantiate(wall, new Vector3(-4.5f, 0f, -3.4f), Quaternion.identity);
        Object.Instantiate(wall, new Vector3(-2.5f, 0f, -3.4f), Quaternion.identity);
        Object.Instantiate(PiecePrefab("wood_roof", "Wood roof", new Vector3(4.6f, 0.2f, 2.6f), wood, 8), new Vector3(-3.5f, 2f, -2.2f), Quaternion.identity);

        GameObject vat = PiecePrefab("fermenter", "Fermenter", new Vector3(0.9f, 1f, 0.9f), wood, 30);
        Fermenter fermenter = vat.AddComponent<Fermenter>();
        fermenter.m_fermentationDuration = 5f;
        fermenter.m_roofCheckPoint = PointOn(vat, new Vector3(0f, 1.2f, 0f));
        fermenter.m_conversion.Add(new Fermenter.ItemConversion { m_from = meadBase.GetComponent<ItemDrop>(), m_to = mead.GetComponent<ItemDrop>() });
        Object.Instantiate(vat, new Vector3(-4.6f, 0f, -2f), Quaternion.identity);
    }

    // The stations in the open west of the player, all within reach of (-8, 0, 1): a fire that burns wood, an
    // oven that bakes bread dough in a few seconds on wood of its own, a beehive and a sap collector that fill a
    // unit every few seconds.
    private static void Kitchen(GameObject wood, GameObject stone, GameObject dough, GameObject bread, GameObject honey, GameObject sap)
    {
        GameObject firePit = PiecePrefab("fire_pit", "Campfire", new Vector3(1f, 0.4f, 1f), stone, 5);
        Fireplace fire = firePit.AddComponent<Fireplace>();
        fire.m_name = "Campfire";
        fire.m_fuelItem = wood.GetComponent<ItemDrop>();
        Object.Instantiate(firePit, new Vector3(-6.5f, 0f, 1f), Quaternion.identity);

        GameObject ovenPiece = PiecePrefab("piece_oven", "Stone oven", new Vector3(1.2f, 1f, 1f), stone, 15);
        CookingStation oven = ovenPiece.AddComponent<CookingStation>();
        oven.m_name = "Stone oven";
        oven.m_useFuel = true;
        oven.m_fuelItem = wood.GetComponent<ItemDrop>();
        oven.m_conversion.Add(new CookingStation.ItemConversion { m_from = dough.GetComponent<ItemDrop>(), m_to = bread.GetComponent<ItemDrop>(), m_cookTime = 3f });
        oven.m_slots = new[] { PointOn(ovenPiece, new Vector3(-0.3f, 0.6f, 0f)), PointOn(ovenPiece, new Vector3(0.3f, 0.6f, 0f)) };
        oven.m_addFoodSwitch = SwitchOn(ovenPiece, new Vector3(-0.3f, 1.6f, -0.6f));
        oven.m_addFuelSwitch = SwitchOn(ovenPiece, new Vector3(0.3f, 1.6f, -0.6f));
        Object.Instantiate(ovenPiece, new Vector3(-8f, 0f, 2.6f), Quaternion.identity);

        GameObject hivePiece = PiecePrefab("piece_beehive", "Beehive", new Vector3(0.8f, 1f, 0.8f), wood, 10);
        Beehive hive = hivePiece.AddComponent<Beehive>();
        hive.m_honeyItem = honey.GetComponent<ItemDrop>();
        hive.m_secPerUnit = 3f;
        hive.m_coverPoint = PointOn(hivePiece, new Vector3(0f, 1.2f, 0f));
        Object.Instantiate(hivePiece, new Vector3(-8f, 0f, -0.6f), Quaternion.identity);

        GameObject tap = PiecePrefab("piece_sapcollector", "Sap collector", new Vector3(0.6f, 1f, 0.6f), wood, 5);
        SapCollector collector = tap.AddComponent<SapCollector>();
        collector.m_spawnItem = sap.GetComponent<ItemDrop>();
        collector.m_secPerUnit = 3f;
        Object.Instantiate(tap, new Vector3(-9.5f, 0f, 1f), Quaternion.identity);
    }

    // The generated ground: flat at 0 but for a round mound 1.5 m high and 3 m in radius about (14, 0).
    private static float Ground(float x, float z)
    {
        float d = Mathf.Sqrt((x - 14f) * (x - 14f) + z * z);
        return d < 3f ? 0.75f * (1f + Mathf.Cos(Mathf.PI * d / 3f)) : 0f;
    }

    // What works the ground, carried by the player: a hoe whose level piece flattens the ground around it to
    // the height it is placed at, and a pickaxe whose stroke digs the ground it strikes. And the shelter: wood
    // walls all round an 8 m square.
    private static void Groundwork(Inventory inv, GameObject wall)
    {
        GameObject level = NetPrefab("mud_road_v2");
        level.AddComponent<Piece>().m_name = "Level ground";
        TerrainOp.Settings flat = level.AddComponent<TerrainOp>().m_settings;
        flat.m_level = true;
        flat.m_levelRadius = 2f;
        GameObject hoe = ItemPrefab("Hoe", "Hoe", ItemDrop.ItemData.ItemType.Tool, 1, 2f);
        var table = StandInHost.NewPrefab("_HoePieceTable").AddComponent<PieceTable>();
        table.m_pieces = new List<GameObject> { level };
        hoe.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;

        GameObject dig = NetPrefab("digg_v3");
        TerrainOp.Settings cut = dig.AddComponent<TerrainOp>().m_settings;
        cut.m_raise = true;
        cut.m_raiseRadius = 1.5f;
        cut.m_raiseDelta = -0.5f;
        cut.m_raisePower = 0.5f;
        GameObject pickaxe = ItemPrefab("PickaxeAntler", "Antler pickaxe", ItemDrop.ItemData.ItemType.TwoHandedWeapon, 1, 2f);
        ItemDrop.ItemData.SharedData pick = pickaxe.GetComponent<ItemDrop>().m_itemData.m_shared;
        pick.m_spawnOnHitTerrain = dig;
        pick.m_attack.m_attackAnimation = "swing_pickaxe";
        pick.m_attack.m_attackType = Attack.AttackType.Vertical;
        pick.m_attack.m_attackRange = 1.8f;
        pick.m_attack.m_attackAngle = 120f;
        pick.m_attack.m_attackRayWidth = 0.2f;
        pick.m_attack.m_hitPointtype = Attack.HitPointType.First;
        pick.m_attack.m_pickaxeSpecial = true;
        inv.AddItem(hoe, 1);
        inv.AddItem(pickaxe, 1);

        for (int i = -3; i <= 3; i += 2)
        {
            Object.Instantiate(wall, new Vector3(20f + i, 0f, -16f), Quaternion.identity);
            Object.Instantiate(wall, new Vector3(20f + i, 0f, -24f), Quaternion.identity);
            Object.Instantiate(wall, new Vector3(16f, 0f, -20f + i), Quaternion.Euler(0f, 90f, 0f));
            Object.Instantiate(wall, new Vector3(24f, 0f, -20f + i), Quaternion.Euler(0f, 90f, 0f));
        }
    }

    // The item icons: one cell of a single colour per item, side by side in one atlas.
    private const int IconCells = 24, IconSize = 8;
    private static Texture2D s_icons;

    // A networked prefab, registered with the scene by name.
    private static GameObject NetPrefab(string name)
    {
        GameObject go = StandInHost.NewPrefab(name);
        go.AddComponent<ZNetView>();
        ZNetScene.instance.m_prefabs.Add(go);
        return go;
    }

    // An item prefab, in the scene and in ObjectDB; its name is a $token with the English word registered.
    private static GameObject ItemPrefab(string prefab, string english, ItemDrop.ItemData.ItemType type, int maxStack, float weight)
    {
        GameObject go = NetPrefab(prefab);
        ItemDrop.ItemData data = go.AddComponent<ItemDrop>().m_itemData;
        data.m_dropPrefab = go;
        data.m_shared.m_name = "$item_" + prefab.ToLowerInvariant();
        data.m_shared.m_itemType = type;
        data.m_shared.m_maxStackSize = maxStack;
        data.m_shared.m_weight = weight;
        Localization.instance.AddWord(data.m_shared.m_name, english);
        int cell = ObjectDB.instance.m_items.Count;
        var colour = new Color32((byte)(cell * 40), (byte)(255 - cell * 25), (byte)(cell * 90), 255);
        for (int x = 0; x < IconSize; x++)
            for (int y = 0; y < IconSize; y++) s_icons.SetPixel(cell * IconSize + x, y, colour);
        data.m_shared.m_icons = new[] { Sprite.Create(s_icons, new Rect(cell * IconSize, 0f, IconSize, IconSize)) };
        ObjectDB.instance.m_items.Add(go);
        return go;
    }

    // A wooden building piece with a solid box of the given size standing on its position.
    private static GameObject PiecePrefab(string prefab, string name, Vector3 size, GameObject material, int amount)
    {
        GameObject go = NetPrefab(prefab);
        go.layer = LayerMask.NameToLayer("piece");
        BoxCollider solid = go.AddComponent<BoxCollider>();
        solid.size = size;
        solid.center = new Vector3(0f, size.y / 2f, 0f);
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = name;
        piece.m_category = Piece.PieceCategory.Building;
        piece.m_resources = new[] { new Piece.Requirement { m_resItem = material.GetComponent<ItemDrop>(), m_amount = amount } };
        go.AddComponent<WearNTear>();
        return go;
    }

    // A bare point under a prefab, at the local point: where a station checks its roof, or holds an item.
    private static Transform PointOn(GameObject prefab, Vector3 at)
    {
        var go = new GameObject("point");
        go.transform.SetParent(prefab.transform, false);
        go.transform.localPosition = at;
        return go.transform;
    }

    // A switch of a station: a small box at the local point, under the station's prefab.
    private static Switch SwitchOn(GameObject station, Vector3 at)
    {
        GameObject go = PointOn(station, at).gameObject;
        go.layer = LayerMask.NameToLayer("piece");
        go.AddComponent<BoxCollider>().size = new Vector3(0.4f, 0.4f, 0.4f);
        return go.AddComponent<Switch>();
    }

    private static void AddRecipe(GameObject item, CraftingStation station, GameObject material, int amount)
    {
        ObjectDB.instance.m_recipes.Add(new Recipe
        {
            name = "Recipe_" + item.name,
            m_item = item.GetComponent<ItemDrop>(),
            m_craftingStation = station,
            m_resources = new[] { new Piece.Requirement { m_resItem = material.GetComponent<ItemDrop>(), m_amount = amount } },
        });
    }

    // A chest holding the items, with a sign 1.5 m above it.
    private static Container PlaceChest(GameObject chest, GameObject sign, Vector3 at, string label, params (GameObject item, int amount)[] items)
    {
        Container box = Object.Instantiate(chest, at, Quaternion.identity).GetComponent<Container>();
        foreach (var (item, amount) in items) box.GetInventory().AddItem(item, amount);
        Object.Instantiate(sign, at + Vector3.up * 1.5f, Quaternion.identity).GetComponent<Sign>().SetText(label);
        return box;
    }
}
