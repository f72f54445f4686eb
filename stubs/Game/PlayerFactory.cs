// Stand-in for the game's player and prop spawning (game stand-in, not the real game): PlayerFactory builds a
// player as STANDIN.md "Players" describes and plays them for the console; Props builds the level's
// valuables and cart and registers the item and effect resources.
using System;
using Photon.Pun;
using UnityEngine;

public static class PlayerFactory
{
    private static GameObject prefabs;

    // Assets that are no one's child: kept under an inactive holder so they never run.
    internal static Transform Prefabs
    {
        get
        {
            if (prefabs == null)
            {
                prefabs = new GameObject("Player Prefabs");
                prefabs.SetActive(false);
            }
            return prefabs.transform;
        }
    }

    private static GameObject ttsPrefab;
    private static readonly Color[] Tints = { new Color(0.9f, 0.4f, 0.3f), new Color(0.3f, 0.6f, 0.9f), new Color(0.4f, 0.85f, 0.4f), new Color(0.9f, 0.8f, 0.3f) };

    private static GameObject TTSPrefab()
    {
        if (ttsPrefab != null) return ttsPrefab;
        ttsPrefab = new GameObject("TTS Voice");
        ttsPrefab.transform.SetParent(Prefabs, false);
        var source = ttsPrefab.AddComponent<AudioSource>();
        source.playOnAwake = false;
        ttsPrefab.AddComponent<TTSVoice>();
        ttsPrefab.AddComponent<AudioLowPassLogic>();
        return ttsPrefab;
    }

    internal static Material Mat(Color c)
    {
        var m = new Material(Shader.Find("Standard")) { color = c };
        m.SetColor("_ColorOverlay", Color.white);
        m.SetFloat("_ColorOverlayAmount", 0f);
        return m;
    }

    internal static Sound MakeSound(string clip)
    {
        return new Sound { Sounds = new[] { AudioClip.Create(clip, 22050, 1, 44100, false) } };
    }

    private static GameObject Part(string name, Transform parent, Vector3 at, Vector3 scale, Material mat)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = at;
        go.transform.localScale = scale;
        if (mat != null)
        {
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
        }
        return go;
    }

    public static PlayerAvatar Create(string name, Vector3 at, bool local)
    {
        int index = GameDirector.instance.PlayerList.Count;
        var root = new GameObject("Player - " + name);
        root.SetActive(false);   // built asleep, woken whole at the end
        root.layer = LayerMask.NameToLayer("Player");
        root.transform.position = at;
        var capsule = root.AddComponent<CapsuleCollider>();
        capsule.height = 1.8f;
        capsule.radius = 0.3f;
        capsule.center = new Vector3(0f, 0.9f, 0f);
        var p = root.AddComponent<PlayerAvatar>();
        p.playerName = name;
        p.steamID = "7656119" + (8000000000L + index);
        p.isLocal = local;
        p.photonView = root.AddComponent<PhotonView>();
        p.playerHealth = root.AddComponent<PlayerHealth>();
        p.RoomVolumeCheck = root.AddComponent<RoomVolumeCheck>();
        p.MaterialTrigger = new Materials.MaterialTrigger();
        p.jumpSound = MakeSound("player jump");
        p.landSound = MakeSound("player land");
        p.tumbleStartSound = MakeSound("player tumble start");
        p.tumbleStopSound = MakeSound("player tumble stop");

        // The eyes, with the camera for you.
        var eyes = Part("Eyes", root.transform, Vector3.up * 1.5f, Vector3.one, null);
        p.PlayerVisionTarget = root.AddComponent<PlayerVisionTarget>();
        p.PlayerVisionTarget.VisionTransform = eyes.transform;
        p.localCamera = eyes.AddComponent<PlayerLocalCamera>();
        if (local)
        {
            eyes.tag = "MainCamera";
            eyes.AddComponent<Camera>();
        }

        // The body the others see.
        Color tint = Tints[index % Tints.Length];
        var visualsGo = Part("Visuals", root.transform, Vector3.zero, Vector3.one, null);
        var visuals = visualsGo.AddComponent<PlayerAvatarVisuals>();
        visuals.playerAvatar = p;
        visuals.animator = visualsGo.AddComponent<Animator>();
        foreach (var b in new[] { "Moving", "Sprinting", "Jumping", "Falling", "Tumbling", "Grabbing" })
            visuals.animator.AddParameter(b, AnimatorControllerParameterType.Bool);
        p.playerAvatarVisuals = visuals;
        var body = Part("Body", visualsGo.transform, new Vector3(0f, 0.6f, 0f), new Vector3(0.55f, 0.8f, 0.45f), Mat(tint));
        var head = Part("Head", visualsGo.transform, new Vector3(0f, 1.4f, 0f), Vector3.one, null);
        Part("Head Mesh", head.transform, Vector3.zero, Vector3.one * 0.45f, Mat(tint));
        var eyeMat = Mat(Color.white);
        var eyeL = Part("Eye Left", head.transform, new Vector3(-0.09f, 0.05f, 0.21f), Vector3.one * 0.08f, eyeMat);
        var eyeR = Part("Eye Right", head.transform, new Vector3(0.09f, 0.05f, 0.21f), Vector3.one * 0.08f, eyeMat);
        var playerEyes = head.AddComponent<PlayerEyes>();
        playerEyes.playerAvatar = p;
        playerEyes.eyeLeft = eyeL.transform;
        playerEyes.eyeRight = eyeR.transform;
        var hat = Part("Hat Slot", head.transform, new Vector3(0f, 0.25f, 0f), Vector3.one, null);
        var arm = Part("Right Arm", visualsGo.transform, new Vector3(0.35f, 1.1f, 0f), Vector3.one, null);
        Part("Arm Mesh", arm.transform, new Vector3(0f, -0.25f, 0f), new Vector3(0.12f, 0.5f, 0.12f), Mat(tint));
        var orb = Part("Grabber Orb", arm.transform, new Vector3(0f, -0.5f, 0.05f), Vector3.one, null);
        var rightArm = arm.AddComponent<PlayerAvatarRightArm>();
        rightArm.playerAvatar = p;
        rightArm.grabberOrb = orb.transform;
        var cosmetics = visualsGo.AddComponent<PlayerCosmetics>();
        cosmetics.cosmeticParents.Add(new PlayerCosmetics.CosmeticParent { name = "head", parent = hat.transform });
        cosmetics.cosmeticParents.Add(new PlayerCosmetics.CosmeticParent { name = "body", parent = body.transform });
        visualsGo.AddComponent<PlayerMaterial>().bodyRenderer = body.GetComponent<MeshRenderer>();

        // The head lamp rides the head.
        var lamp = Part("Flashlight", root.transform, new Vector3(0f, 1.4f, 0.2f), Vector3.one, null);
        var flashlight = lamp.AddComponent<FlashlightController>();
        flashlight.playerAvatar = p;
        flashlight.FollowTransformClient = head.transform;
        flashlight.spotlight = lamp.AddComponent<Light>();
        flashlight.spotlight.type = LightType.Spot;
        flashlight.spotlight.range = 12f;
        p.flashlightController = flashlight;

        // The grabber and its beam.
        var grab = Part("Grabber", root.transform, Vector3.zero, Vector3.one, null);
        var grabber = grab.AddComponent<PhysGrabber>();
        grabber.playerAvatar = p;
        grabber.physGrabPoint = Part("Grab Point", grab.transform, Vector3.zero, Vector3.one, null).transform;
        var beamGo = Part("Beam", grab.transform, Vector3.zero, Vector3.one, null);
        var beam = beamGo.AddComponent<PhysGrabBeam>();
        beam.lineRenderer = beamGo.AddComponent<LineRenderer>();
        beam.lineRenderer.positionCount = 10;
        beam.lineRenderer.widthMultiplier = 0.04f;
        beam.lineRenderer.sharedMaterial = Mat(new Color(0.5f, 0.8f, 1f));
        beam.lineRenderer.enabled = false;
        beam.PhysGrabPoint = grabber.physGrabPoint;
        beam.PhysGrabPointPuller = Part("Puller Point", grab.transform, Vector3.zero, Vector3.one, null).transform;
        beam.PhysGrabPointOrigin = beam.PhysGrabPointOriginClient = beam.PhysGrabPointOriginLocal = orb.transform;
        grabber.physGrabBeam = beamGo;
        grabber.physGrabBeamComponent = beam;
        p.physGrabber = grabber;

        // The tumble body (the player never tumbles here; it stays with them).
        var tumbleGo = Part("Tumble", root.transform, new Vector3(0f, 0.4f, 0f), Vector3.one, null);
        var tumbleRb = tumbleGo.AddComponent<Rigidbody>();
        tumbleRb.isKinematic = true;
        tumbleRb.useGravity = false;
        tumbleGo.AddComponent<PhysGrabObjectImpactDetector>();
        tumbleGo.AddComponent<PhysGrabObject>();
        var tumble = tumbleGo.AddComponent<PlayerTumble>();
        tumble.playerAvatar = p;
        tumble.followPosition = Part("Follow", tumbleGo.transform, new Vector3(0f, -0.4f, 0f), Vector3.one, null).transform;
        p.tumble = tumble;

        // The voice: the microphone and the TTS voice, each player's own.
        var voiceGo = Part("Voice", root.transform, Vector3.up * 1.5f, Vector3.one, null);
        var voice = voiceGo.AddComponent<PlayerVoiceChat>();
        voice.playerAvatar = p;
        voice.audioSource = voiceGo.AddComponent<AudioSource>();
        voice.lowPassLogic = voiceGo.AddComponent<AudioLowPassLogic>();
        voice.TTSprefab = TTSPrefab();
        voice.ttsVoice = UnityEngine.Object.Instantiate(voice.TTSprefab, voiceGo.transform).GetComponent<TTSVoice>();
        voice.ttsVoice.setVoice(index);
        voice.ttsVoice.voiceBaseFrequency = 180f + 25f * index;
        p.voiceChat = voice;

        var mapTool = Part("Map Tool", root.transform, Vector3.zero, Vector3.one, null).AddComponent<MapToolController>();
        mapTool.VisualTransform = mapTool.PlayerLookTarget = mapTool.transform;
        p.mapToolController = mapTool;
        var healthGrab = Part("Health Grab", root.transform, Vector3.up, Vector3.one, null).AddComponent<PlayerHealthGrab>();
        healthGrab.gameObject.AddComponent<StaticGrabObject>();
        healthGrab.playerAvatar = p;
        p.healthGrab = healthGrab;

        p.playerDeathHead = DeathHead(p, tint);

        if (local)
        {
            PlayerAvatar.instance = p;
            PlayerController.instance = root.AddComponent<PlayerController>();
            PlayerVoiceChat.instance = voice;
        }
        GameDirector.instance.PlayerList.Add(p);
        root.SetActive(true);
        Console.WriteLine($"[game] {name} joins at {GameWorld.Fmt(at)}{(local ? " (you)" : "")}");
        return p;
    }

    // The head a dead player leaves: hidden until they die.
    private static PlayerDeathHead DeathHead(PlayerAvatar p, Color tint)
    {
        var go = new GameObject("Death Head - " + p.playerName);
        go.SetActive(false);
        go.layer = LayerMask.NameToLayer("PhysGrabObject");
        var rb = go.AddComponent<Rigidbody>();
        rb.mass = 0.6f;
        rb.linearDamping = 0.5f;
        rb.angularDamping = 1.5f;
        go.AddComponent<SphereCollider>().radius = 0.18f;
        var head = go.AddComponent<PlayerDeathHead>();
        head.playerAvatar = p;
        var mesh = Part("Mesh", go.transform, Vector3.zero, Vector3.one, null);
        head.meshParent = mesh;
        Part("mesh_head", mesh.transform, Vector3.zero, Vector3.one * 0.35f, Mat(tint));
        var eyeMat = Mat(Color.white);
        var pupilMat = Mat(Color.black);
        var eyes = new MeshRenderer[2];
        var pupils = new MeshRenderer[2];
        for (int i = 0; i < 2; i++)
        {
            string side = i == 0 ? "left" : "right";
            float x = i == 0 ? -0.07f : 0.07f;
            eyes[i] = Part("mesh_eye_" + side, mesh.transform, new Vector3(x, 0.05f, 0.16f), Vector3.one * 0.08f, eyeMat).GetComponent<MeshRenderer>();
            pupils[i] = Part("mesh_pupil_" + side, mesh.transform, new Vector3(x, 0.05f, 0.2f), Vector3.one * 0.04f, pupilMat).GetComponent<MeshRenderer>();
            Part("mesh_head_leg_" + side, mesh.transform, new Vector3(x * 1.4f, -0.2f, 0f), new Vector3(0.05f, 0.15f, 0.05f), Mat(tint)).SetActive(false);
        }
        head.eyeRenderers = eyes;
        head.pupilRenderers = pupils;
        head.spectatedColorEye = new Color(1f, 0.25f, 0.1f);
        head.spectatedColorPupil = new Color(1f, 0.9f, 0.2f);
        head.spectatedSoundStart = MakeSound("death head spectated start");
        head.spectatedSoundStop = MakeSound("death head spectated stop");
        head.spectatedJumpShortSound = MakeSound("death head hop");
        head.spectatedJumpLongSound = MakeSound("death head long hop");
        head.spectatedJumpChargeSound = MakeSound("death head charge");
        head.SetSeenSound(AudioClip.Create("death head seen", 44100, 1, 44100, false));
        var particle = Part("Spectated Particle", go.transform, Vector3.up * 0.1f, Vector3.one, null);
        particle.AddComponent<ParticleSystem>();
        particle.SetActive(false);
        head.spectatedParticle = particle;
        return head;
    }

    // Walks in a straight line at the controller's walking speed over the following frames.
    public static void Move(PlayerAvatar p, Vector3 to)
    {
        if (p == null || p.isDisabled) return;
        p.walkTarget = new Vector3(to.x, p.transform.position.y, to.z);
        p.walking = true;
    }

    // The body turns toward the point, the eyes (your camera) look right at it.
    public static void Look(PlayerAvatar p, Vector3 at)
    {
        if (p == null) return;
        Vector3 flat = at - p.transform.position;
        flat.y = 0f;
        if (flat.sqrMagnitude > 1e-6f) p.transform.rotation = Quaternion.LookRotation(flat);
        var eyes = p.PlayerVisionTarget.VisionTransform;
        Vector3 d = at - eyes.position;
        if (d.sqrMagnitude > 1e-6f) eyes.rotation = Quaternion.LookRotation(d);
    }

    public static void Grab(PlayerAvatar p, PhysGrabObject obj)
    {
        if (p == null || obj == null || p.isDisabled) return;
        float reach = Vector3.Distance(p.PlayerVisionTarget.VisionTransform.position, obj.transform.position);
        if (reach > 5f) { Console.WriteLine($"[game] {p.playerName} can't reach {obj.name} ({reach:0.#} m away)"); return; }
        Release(p);
        p.physGrabber.StartGrab(obj);
        Console.WriteLine($"[game] {p.playerName} grabs {obj.name}");
    }

    public static void Release(PlayerAvatar p)
    {
        var g = p != null ? p.physGrabber : null;
        if (g == null || !g.BeamActive) return;
        var obj = g.Grabbed;
        g.StopGrab();
        if (obj != null) Console.WriteLine($"[game] {p.playerName} lets go of {obj.name}");
    }

    // Aims at the point (the held object swings round in front of the eyes), lets go and sends it flying
    // toward the point at 12 m/s.
    public static void Throw(PlayerAvatar p, Vector3 toward)
    {
        var g = p != null ? p.physGrabber : null;
        var obj = g != null ? g.Grabbed : null;
        if (obj == null) return;
        Look(p, toward);
        g.Hold();
        g.StopGrab();
        var rb = obj.rb != null ? obj.rb : obj.GetComponent<Rigidbody>();
        Vector3 d = toward - obj.transform.position;
        if (rb != null && d.sqrMagnitude > 1e-6f) rb.linearVelocity = d.normalized * 12f;
        Console.WriteLine($"[game] {p.playerName} throws {obj.name} toward {GameWorld.Fmt(toward)}");
    }
}

public static class Props
{
    public static void RegisterResources()
    {
        var holder = PlayerFactory.Prefabs;

        var gun = new GameObject("Item Gun Shotgun");
        gun.transform.SetParent(holder, false);
        gun.AddComponent<ItemAttributes>();
        gun.AddComponent<ItemGun>().soundShoot = PlayerFactory.MakeSound("shotgun shot");
        var barrel = new GameObject("Mesh");
        barrel.transform.SetParent(gun.transform, false);
        barrel.transform.localScale = new Vector3(0.08f, 0.1f, 0.75f);
        barrel.AddComponent<MeshFilter>();
        barrel.AddComponent<MeshRenderer>().sharedMaterial = PlayerFactory.Mat(new Color(0.3f, 0.3f, 0.3f));
        Resources.Register("Items/Item Gun Shotgun", gun);

        var preset = ScriptableObject.CreateInstance<ExplosionPreset>();
        preset.name = "Explosion Preset Grenade";
        preset.explosionSound = PlayerFactory.MakeSound("explosion");
        var grenade = new GameObject("Item Grenade Explosive");
        grenade.transform.SetParent(holder, false);
        grenade.AddComponent<ItemAttributes>();
        grenade.AddComponent<ParticleScriptExplosion>().explosionPreset = preset;
        Resources.Register("Items/Item Grenade Explosive", grenade);

        var fx = new GameObject("Part Prefab Explosion");
        fx.transform.SetParent(holder, false);
        fx.AddComponent<ParticleSystem>();
        var light = fx.AddComponent<Light>();
        light.color = new Color(1f, 0.6f, 0.2f);
        light.range = 8f;
        Resources.Register("Effects/Part Prefab Explosion", fx);
    }

    public static PhysGrabObject CreateValuable(string name, Vector3 at)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.layer = LayerMask.NameToLayer("PhysGrabObject");
        go.transform.position = at + Vector3.up * 0.2f;
        var rb = go.AddComponent<Rigidbody>();
        rb.mass = 2f;
        go.AddComponent<BoxCollider>().size = Vector3.one * 0.4f;
        go.AddComponent<MeshFilter>();
        go.AddComponent<MeshRenderer>().sharedMaterial = PlayerFactory.Mat(new Color(0.9f, 0.75f, 0.2f));
        go.AddComponent<PhotonView>();
        go.AddComponent<PhysGrabObjectImpactDetector>();
        var grab = go.AddComponent<PhysGrabObject>();
        go.AddComponent<ValuableObject>();
        go.SetActive(true);
        return grab;
    }

    // A heavy cart that stays put, with its in-cart zone above its floor.
    public static PhysGrabCart CreateCart(Vector3 at)
    {
        var go = new GameObject("Cart");
        go.SetActive(false);
        go.layer = LayerMask.NameToLayer("PhysGrabObject");
        go.transform.position = at;
        var rb = go.AddComponent<Rigidbody>();
        rb.mass = 50f;
        rb.isKinematic = true;
        var floor = go.AddComponent<BoxCollider>();
        floor.center = new Vector3(0f, 0.15f, 0f);
        floor.size = new Vector3(1.2f, 0.3f, 0.8f);
        go.AddComponent<PhotonView>();
        go.AddComponent<PhysGrabObjectImpactDetector>();
        go.AddComponent<PhysGrabObject>();
        var cart = go.AddComponent<PhysGrabCart>();
        var zone = new GameObject("In Cart");
        zone.layer = LayerMask.NameToLayer("Triggers");
        zone.transform.SetParent(go.transform, false);
        zone.transform.localPosition = new Vector3(0f, 0.7f, 0f);
        var box = zone.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.size = new Vector3(1.1f, 0.8f, 0.7f);
        zone.AddComponent<PhysGrabInCart>().cart = cart;
        go.SetActive(true);
        return cart;
    }
}
