/*
 * Replaces the ship's hanging suit rack with a wall-mounted locker and makes every suit change go
 * through the host. Awake reads the config, loads the locker prefab from an asset bundle, adds the
 * SuitMenu component and applies the Harmony patches. Update keeps the named-message handlers
 * bound to the current NetworkManager; every half second it also hides the hanging suits, builds
 * the locker once the round's rack anchor exists, and hides the stock rack. Choosing a suit
 * reaches SelectSuit, which sends a request to the server; the server checks range and the suit,
 * applies it and sends it on to the other clients, which apply it in OnApply. LateUpdate hides
 * everything again each frame, and OnDestroy restores the recorded states and removes the patches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine;

namespace SuitLocker
{
    [BepInPlugin(Id, "SuitLocker", "1.0.9")]
    public sealed class SuitLockerPlugin:BaseUnityPlugin
    {
        /// <summary>
        /// Id is the plugin GUID, the Harmony ID used by PatchAll and UnpatchID, and the prefix of
        /// both message names, so changing it changes all three, and peers must use the same value
        /// to reach each other.
        /// </summary>
        public const string Id="garvalio.suitlocker";
        internal static SuitLockerPlugin Instance;
        /// <summary>
        /// Request payload, client to server: an int suit id, then a FixedString128Bytes key.
        /// </summary>
        internal const string RequestMessage=Id+".request.v1";
        /// <summary>
        /// Apply payload, server to clients: a ulong player client id, an int suit id (-1 marks a
        /// failure), a FixedString128Bytes key and a bool that says whether to play the sound.
        /// </summary>
        internal const string ApplyMessage=Id+".apply.v1";
        /// <summary>
        /// These are read when the locker and its trigger are built, so changing them does not move
        /// an existing locker until it is built again.
        /// </summary>
        internal static ConfigEntry<float> HoldSeconds,RotationOffset,LockerScale,MountBelowAnchor;
        internal static ConfigEntry<Vector3> PositionOffset;
        /// <summary>
        /// registeredManager is the NetworkManager whose CustomMessagingManager currently holds
        /// this plugin's handlers; RegisterMessages compares it by reference every frame.
        /// </summary>
        internal GameObject Locker;internal SuitMenu Menu;GameObject lockerPrefab;AssetBundle bundle;NetworkManager registeredManager;
        /// <summary>
        /// nextScan and nextSnapshot are deadlines in unscaled time. requestTimes keeps the last
        /// accepted request time for each client, for the 0.2 s throttle. Each hidden* dictionary
        /// stores an object's state from before it was first hidden, so OnDestroy can put it back.
        /// </summary>
        float nextScan,nextSnapshot;bool loggedRack;readonly Dictionary<ulong,float> requestTimes=new();readonly Dictionary<Renderer,bool> hiddenRackRenderers=new();
        readonly Dictionary<Collider,bool> hiddenRackColliders=new();
        readonly Dictionary<GameObject,bool> hiddenRackObjects=new();
        /// <summary>
        /// Null whenever GameNetworkManager.Instance is missing, so callers must handle a null
        /// player.
        /// </summary>
        internal static PlayerControllerB LocalPlayer=>GameNetworkManager.Instance?GameNetworkManager.Instance.localPlayerController:null;
        void Awake()
        {
            // Instance is set first because the Harmony patches and the menu reach the plugin
            // through it.
            Instance=this;HoldSeconds=Config.Bind("Interaction","HoldSeconds",.7f,new ConfigDescription("Time to hold the game's interact control (E by default).",new AcceptableValueRange<float>(.2f,3)));
            PositionOffset=Config.Bind("Placement","PositionOffset",Vector3.zero,"Optional adjustment in locker-local meters for custom ship interiors.");
            RotationOffset=Config.Bind("Placement","RotationOffset",0f,"Optional extra rotation around the ship's up axis, in degrees.");
            LockerScale=Config.Bind("Placement","LockerScale",1.2f,new ConfigDescription("Locker size multiplier. This wall-mount setting replaces the old Scale setting.",new AcceptableValueRange<float>(.5f,1.5f)));
            MountBelowAnchor=Config.Bind("Placement","MountBelowAnchor",.9f,new ConfigDescription("Locker center distance below the top suit-rack anchor in meters.",new AcceptableValueRange<float>(.2f,1.8f)));
            // Info.Location is the plugin DLL's path, so the bundle file must sit in the same
            // folder.
            bundle=AssetBundle.LoadFromFile(Path.Combine(Path.GetDirectoryName(Info.Location),"suitlockerassets"));
            // The prefab is assigned inside the condition. A throw here ends Awake before the menu
            // is added or any patch is applied.
            if(!bundle||!(lockerPrefab=bundle.LoadAsset<GameObject>("Assets/Locker/SuitLocker.prefab")))throw new InvalidOperationException("SuitLocker needs suitlockerassets beside SuitLocker.dll.");
            var lockerMesh=lockerPrefab.GetComponent<MeshFilter>();
            // The prefab must be one childless mesh that is 1.95 m tall, within 1 mm. CreateLocker
            // hard-codes that height for the foot offset and for the collider, so a different mesh
            // would be placed wrongly.
            if(!lockerMesh||!lockerMesh.sharedMesh||lockerPrefab.transform.childCount!=0||Mathf.Abs(lockerMesh.sharedMesh.bounds.size.y-1.95f)>.001f)throw new InvalidOperationException("SuitLocker 1.0.3 needs its new baked mesh bundle. Replace BOTH SuitLocker.dll and suitlockerassets, then fully restart the game.");
            Menu=gameObject.AddComponent<SuitMenu>();new Harmony(Id).PatchAll();
            Logger.LogInfo("SuitLocker loaded. Uses the supplied locker and all registered suit materials. All players need this mod.");
        }
        void Update()
        {
            // RegisterMessages runs every frame, ahead of the throttle, so a new NetworkManager
            // gets its handlers at once. The rest runs at most once every 0.5 s.
            RegisterMessages();if(Time.unscaledTime<nextScan)return;nextScan=Time.unscaledTime+.5f;HideHangingSuits();
            var round=StartOfRound.Instance;if(!round||!round.rightmostSuitPosition||!round.elevatorTransform)return;
            // The locker is a child of the elevator, so it is destroyed with it and Unity's null
            // check then builds it again.
            if(!Locker)CreateLocker(round);
            HideOriginalRack(round);
            // Only the server sends snapshots, and at most every 5 s.
            if(registeredManager&&registeredManager.IsListening&&registeredManager.IsServer&&Time.unscaledTime>=nextSnapshot)
            {
                nextSnapshot=Time.unscaledTime+5;
                // Every controlled player's current suit is sent again with the sound off, so
                // clients that missed an update still catch up.
                foreach(var p in round.allPlayerScripts)if(p&&p.isPlayerControlled&&SuitCatalog.TryById(p.currentSuitID,out var s))Broadcast(p.actualClientId,s,false);
            }
        }
        void RegisterMessages()
        {
            // This also returns early when both are null, so nothing is done until a manager
            // exists.
            var manager=NetworkManager.Singleton;if(manager==registeredManager)return;
            // A new manager clears the throttle history, and setting nextSnapshot to 0 forces a
            // snapshot on the next scan.
            UnregisterMessages();registeredManager=manager;requestTimes.Clear();nextSnapshot=0;
            // Clearing registeredManager makes the next frame try again when the manager exists
            // but its messaging manager does not yet.
            if(!manager||manager.CustomMessagingManager==null){registeredManager=null;return;}
            manager.CustomMessagingManager.RegisterNamedMessageHandler(RequestMessage,OnRequest);
            manager.CustomMessagingManager.RegisterNamedMessageHandler(ApplyMessage,OnApply);
        }
        void UnregisterMessages(){if(registeredManager&&registeredManager.CustomMessagingManager!=null){registeredManager.CustomMessagingManager.UnregisterNamedMessageHandler(RequestMessage);registeredManager.CustomMessagingManager.UnregisterNamedMessageHandler(ApplyMessage);}}
        /// <summary>
        /// Finds every UnlockableSuit, inactive ones included, gives each a HiddenSuit once and
        /// enforces it right away.
        /// </summary>
        internal void HideHangingSuits()
        {
            foreach(var suit in FindObjectsOfType<UnlockableSuit>(true))
            {
                // Skips results that do not belong to a valid loaded scene.
                if(!suit.gameObject.scene.IsValid())continue;
                var hidden=suit.GetComponent<HiddenSuit>();if(!hidden)hidden=suit.gameObject.AddComponent<HiddenSuit>();hidden.Enforce();
            }
        }
        /// <summary>
        /// Finds rack parts near the rightmost suit anchor by several heuristics, then disables
        /// their renderers and every collider under the matched root. Each state is recorded only
        /// the first time, so OnDestroy restores the state from before the mod changed it.
        /// </summary>
        void HideOriginalRack(StartOfRound round)
        {
            foreach(var renderer in FindObjectsOfType<Renderer>(true))
            {
                if(Locker&&renderer.transform.IsChildOf(Locker.transform))continue;
                var d=Vector3.Distance(renderer.transform.position,round.rightmostSuitPosition.position);
                // A renderer stays in play if its bounds center is within 5 m of the anchor or its
                // transform is within 4 m.
                if(Vector3.Distance(renderer.bounds.center,round.rightmostSuitPosition.position)>5&&d>4)continue;
                Transform rootObject=null;
                // Two specific mesh names under the elevator, each within its own distance of the
                // anchor, have their whole GameObject turned off.
                var legacy=renderer.transform.IsChildOf(round.elevatorTransform)&&((renderer.name=="NurbsPath.002"&&d<4)||(renderer.name=="NurbsPath.004"&&d<.6f));
                if(legacy){rootObject=renderer.transform;if(!hiddenRackObjects.ContainsKey(renderer.gameObject))hiddenRackObjects[renderer.gameObject]=renderer.gameObject.activeSelf;renderer.gameObject.SetActive(false);}
                // Walks the parents up to, but not including, the elevator. Names are matched
                // after removing spaces and underscores and lowercasing, so "Suit_Rack 01" becomes
                // "suitrack01" and matches. A match here replaces the root chosen by the legacy
                // rule.
                for(var t=renderer.transform;t&&t!=round.elevatorTransform;t=t.parent)
                {
                    var n=t.name.Replace(" ","").Replace("_","").ToLowerInvariant();
                    if(n.Contains("suitrack")||n.Contains("clothingrack")||n.Contains("clothesrack")){rootObject=t;break;}
                }
                if(!rootObject)
                {
                    var materials=renderer.sharedMaterials;
                    // Every material must look like rack material. An empty material array does
                    // not match here.
                    if(materials.Length>0&&materials.All(IsRackMaterial))rootObject=renderer.transform;
                    var meshFilter=renderer.GetComponent<MeshFilter>();
                    if(!rootObject&&meshFilter&&meshFilter.sharedMesh)
                    {
                        var meshName=meshFilter.sharedMesh.name.Replace(" ","").Replace("_","").ToLowerInvariant();
                        if(meshName.Contains("clothesrack")||meshName.Contains("clothingrack")||meshName.Contains("suitrack"))rootObject=renderer.transform;
                    }
                }
                if(!rootObject)continue;
                // By the next scan the renderer is already disabled, so only the first entry holds
                // the real original state.
                if(!hiddenRackRenderers.ContainsKey(renderer))hiddenRackRenderers[renderer]=renderer.enabled;
                renderer.enabled=false;
                // rootObject can be an ancestor, so this disables the colliders of the whole
                // matched rack, not only those on this renderer.
                foreach(var collider in rootObject.GetComponentsInChildren<Collider>(true))
                {
                    if(!hiddenRackColliders.ContainsKey(collider))hiddenRackColliders[collider]=collider.enabled;
                    collider.enabled=false;
                }
                // Logs only the first replaced renderer per plugin instance.
                if(!loggedRack){Logger.LogInfo("Replaced rack mesh: "+renderer.name);loggedRack=true;}
            }
        }
        /// <summary>
        /// A material counts as rack material when its own name, or the name of its _BaseColorMap
        /// or _MainTex texture, contains a rack keyword after the same space, underscore and case
        /// normalization.
        /// </summary>
        static bool IsRackMaterial(Material material)
        {
            if(!material)return false;
            var name=material.name.Replace(" ","").Replace("_","").ToLowerInvariant();
            if(name.Contains("clothesrack")||name.Contains("clothingrack")||name.Contains("suitrack"))return true;
            foreach(var property in new[]{"_BaseColorMap","_MainTex"})
            {
                var texture=material.HasProperty(property)?material.GetTexture(property):null;
                if(!texture)continue;
                name=texture.name.Replace(" ","").Replace("_","").ToLowerInvariant();
                if(name.Contains("clothesrack")||name.Contains("clothingrack")||name.Contains("suitrack"))return true;
            }
            return false;
        }
        /// <summary>
        /// LateUpdate runs after every Update, so anything re-enabled during this frame is hidden
        /// again before rendering.
        /// </summary>
        void LateUpdate()
        {
            foreach(var hidden in FindObjectsOfType<HiddenSuit>(true))hidden.Enforce();
            foreach(var pair in hiddenRackObjects)if(pair.Key&&pair.Key.activeSelf)pair.Key.SetActive(false);
            foreach(var pair in hiddenRackRenderers)if(pair.Key)pair.Key.enabled=false;
            foreach(var pair in hiddenRackColliders)if(pair.Key)pair.Key.enabled=false;
        }
        void CreateLocker(StartOfRound round)
        {
            var anchor=round.rightmostSuitPosition;var room=round.elevatorTransform;
            // Flattens the anchor's forward onto the room's floor plane. If the anchor points
            // nearly straight up or down, the result is too short and the room's forward is used
            // instead.
            var along=Vector3.ProjectOnPlane(anchor.forward,room.up).normalized;if(along.sqrMagnitude<.1f)along=room.forward;
            // Stock racks have their back to the ship's outer wall and their opening
            // toward the room. The placement starts 45 cm along from the supplied anchor.
            var outward=Vector3.Cross(room.up,along).normalized;if(Vector3.Dot(room.position-anchor.position,outward)<0)outward=-outward;
            // The start point is 0.45 m along the rack, 0.55 m into the room and MountBelowAnchor
            // below the anchor. It marks the locker's vertical center.
            var wallPosition=anchor.position+along*.45f+outward*.55f-room.up*MountBelowAnchor.Value;
            var meshBounds=lockerPrefab.GetComponent<MeshFilter>().sharedMesh.bounds;
            // The locker's scaled half-depth plus 1.5 cm.
            var clearance=meshBounds.extents.z*LockerScale.Value+.015f;
            var hit=float.PositiveInfinity;
            // Sample the whole supplied rack anchor so a rounded stock back does
            // not make one blocked center ray look like free space.
            var lateral=Vector3.Cross(room.up,outward).normalized;
            foreach(var offset in new[] { -.45f,0,.45f })
            {
                var origin=wallPosition+lateral*(meshBounds.size.x*LockerScale.Value*offset);
                foreach(var wallHit in Physics.RaycastAll(origin,-outward,3,round.collidersAndRoomMaskAndDefault,QueryTriggerInteraction.Ignore))
                {
                    // Keeps only hits whose surface normal is within about 60° of facing into the
                    // room (dot at least 0.5), and drops hits closer than 2 cm.
                    if(Vector3.Dot(wallHit.normal,outward)<.5f||wallHit.distance<.02f)continue;
                    hit=Mathf.Min(hit,wallHit.distance);
                }
            }
            // With no hit, the point moves 0.7 + 0.35 = 1.05 m toward the wall. For example, a hit
            // at 0.9 m with 0.3 m clearance moves it 0.9 − 0.3 + 0.35 = 0.95 m.
            wallPosition-=outward*((float.IsPositiveInfinity(hit)?.7f:hit-clearance)+.35f);

            // The prefab's origin is at its base (the collider below is centered at 0.975 m), so
            // the base sits half the scaled height below the center. At scale 1.2 that is 1.17 m.
            var footCenter=wallPosition-room.up*((1.95f*LockerScale.Value)*.5f);
            // The locker's forward faces into the room, then RotationOffset turns it about its own
            // up axis. PositionOffset is rotated by the same rotation, so it acts in locker-local
            // axes.
            var rotation=Quaternion.LookRotation(outward,room.up)*Quaternion.Euler(0,RotationOffset.Value,0);
            Locker=Instantiate(lockerPrefab,footCenter+rotation*PositionOffset.Value,rotation,room);
            Locker.name="SuitLocker";Locker.transform.localScale=Vector3.one*LockerScale.Value;
            // Use the first suit material with a base color map as the locker material,
            // and replace its albedo/normal/mask textures with the locker's own texture.
            var lockerMaterial=round.unlockablesList.unlockables.Where(item=>item!=null&&item.suitMaterial).Select(item=>item.suitMaterial).FirstOrDefault(material=>material.HasProperty("_BaseColorMap"));
            // The thrown exception leaves the locker instantiated but without its materials,
            // collider and trigger.
            if(!lockerMaterial)throw new InvalidOperationException("No configured game material available for SuitLocker.");
            foreach(var renderer in Locker.GetComponentsInChildren<Renderer>())
            {
                var original=renderer.sharedMaterial;
                // Each renderer gets its own copy of the game material, so changing it does not
                // affect the suit that supplied it.
                var material=new Material(lockerMaterial){name="SuitLockerMetal"};
                material.SetColor("_BaseColor",Color.white);
                // Reuse the locker's own albedo texture; the suit's normal/mask maps are cleared.
                material.SetTexture("_BaseColorMap",original.mainTexture);
                material.SetFloat("_Smoothness",.18f);
                foreach(var property in new[]{"_NormalMap","_MaskMap","_EmissiveColorMap"})if(material.HasProperty(property))material.SetTexture(property,null);
                foreach(var keyword in new[]{"_NORMALMAP","_MASKMAP","_EMISSIVE_COLOR_MAP","_ALPHATEST_ON"})material.DisableKeyword(keyword);
                if(material.HasProperty("_AlphaCutoffEnable"))material.SetFloat("_AlphaCutoffEnable",0);
                // Recomputes the HDRP material's keywords and pass state to match the properties
                // set above.
                HDMaterial.ValidateMaterial(material);
                renderer.sharedMaterial=material;renderer.enabled=true;renderer.forceRenderingOff=false;renderer.renderingLayerMask=0x101;
                Logger.LogInfo("Locker renderer: "+renderer.name+"; shader "+material.shader.name+"; bounds "+renderer.bounds);
            }
            // The solid box is in prefab units: 1.95 m tall, centered at half height. It grows
            // with localScale.
            var collision=Locker.AddComponent<BoxCollider>();collision.center=new Vector3(0,.975f,0);collision.size=new Vector3(1.2f,1.95f,.5f);
            var interactionObject=new GameObject("SuitLockerInteraction");
            interactionObject.transform.SetParent(Locker.transform,false);
            interactionObject.layer=9;interactionObject.tag="InteractTrigger";
            var interactionBox=interactionObject.AddComponent<BoxCollider>();
            interactionBox.isTrigger=true;
            // The trigger box sits 0.31 m in front of the locker's origin along its forward, on
            // the side facing the room.
            interactionBox.center=new Vector3(0,1.05f,.31f);
            interactionBox.size=new Vector3(1.24f,1.8f,.25f);
            var trigger=interactionObject.AddComponent<InteractTrigger>();
            trigger.hoverTip="Open suit locker : [E]";trigger.holdTip="Opening suit locker";trigger.holdInteraction=true;
            trigger.timeToHold=HoldSeconds.Value;trigger.timeToHoldSpeedMultiplier=1;trigger.interactCooldown=true;trigger.cooldownTime=.5f;
            trigger.disableTriggerMesh=false;trigger.oneHandedItemAllowed=true;trigger.twoHandedItemAllowed=true;
            // Each event gets a new empty instance. Only onInteract receives a listener, so the
            // menu opens only after a completed hold.
            trigger.onInteract=new InteractEvent();trigger.onInteractEarly=new InteractEvent();trigger.onInteractEarlyOtherClients=new InteractEvent();
            trigger.onStopInteract=new InteractEvent();trigger.onCancelAnimation=new InteractEvent();trigger.holdingInteractEvent=new InteractEventFloat();
            trigger.onInteract.AddListener(player=>Menu.Open(player));
            // Takes the hover icon from any other trigger in the scene that has one. If none has
            // one, the locker shows no icon.
            var prompt=FindObjectsOfType<InteractTrigger>().FirstOrDefault(t=>t!=trigger&&t.hoverIcon);if(prompt)trigger.hoverIcon=prompt.hoverIcon;
            Logger.LogInfo("SuitLocker 1.0.9 wall-mounted at "+room.InverseTransformPoint(Locker.transform.position)+"; center "+room.InverseTransformPoint(wallPosition)+"; scale "+LockerScale.Value);
        }
        /// <summary>
        /// Distance is measured to a point one world meter above the locker's origin, whatever the
        /// scale. The client checks this before sending, and the server checks it again with the
        /// server's own positions.
        /// </summary>
        internal bool CanUse(PlayerControllerB player)=>player&&player.isPlayerControlled&&!player.isPlayerDead&&Locker&&Vector3.Distance(player.transform.position,Locker.transform.position+Locker.transform.up)<4.5f;
        internal void SelectSuit(SuitEntry suit)
        {
            if(!registeredManager||!registeredManager.IsListening||!CanUse(LocalPlayer)){Menu.Status="Move closer to the locker.";return;}
            Menu.Status="Requesting "+suit.Name+"…";
            // The host skips the network and handles its own request under its local client id.
            if(registeredManager.IsServer){HandleRequest(registeredManager.LocalClientId,suit.Id,suit.Key);return;}
            using var writer=new FastBufferWriter(256,Allocator.Temp);
            writer.WriteValueSafe(suit.Id);writer.WriteValueSafe(new FixedString128Bytes(suit.Key));
            // ReliableSequenced keeps one client's requests in the order they were sent.
            registeredManager.CustomMessagingManager.SendNamedMessage(RequestMessage,NetworkManager.ServerClientId,writer,NetworkDelivery.ReliableSequenced);
        }
        void OnRequest(ulong sender,FastBufferReader reader)
        {
            // Only the server handles requests. Payloads over 256 bytes are dropped without a
            // reply.
            if(!registeredManager||!registeredManager.IsServer||reader.Length>256)return;
            // A read failure is caught and logged, so a bad payload never reaches HandleRequest.
            try{reader.ReadValueSafe(out int id);reader.ReadValueSafe(out FixedString128Bytes key);HandleRequest(sender,id,key.ToString());}
            catch(Exception exception){Logger.LogWarning("Ignored malformed suit request: "+exception.Message);}
        }
        void HandleRequest(ulong sender,int id,string key)
        {
            // The timestamp is stored before validation, so a rejected request still counts. A
            // second request from the same client within 0.2 s is dropped with no failure reply.
            if(requestTimes.TryGetValue(sender,out var last)&&Time.unscaledTime-last<.2f)return;requestTimes[sender]=Time.unscaledTime;
            // The player is looked up from the sender's client id, not from anything in the
            // payload.
            var round=StartOfRound.Instance;var player=round?round.allPlayerScripts.FirstOrDefault(p=>p&&p.isPlayerControlled&&p.actualClientId==sender):null;
            if(!CanUse(player)){SendFailure(sender);return;}
            if(!SuitCatalog.TryResolve(id,key,out var suit)){SendFailure(sender);return;}
            // The server applies the suit first, then sends it with sound to every other client.
            ApplyToPlayer(sender,suit,true);Broadcast(sender,suit,true);
        }
        void SendFailure(ulong recipient)
        {
            // The host's own failures go straight to its menu. A remote client gets an apply
            // message with id -1 and an empty key.
            if(recipient==registeredManager.LocalClientId)Menu.Status="Unable to equip: move closer or check that the host has this suit installed.";
            else{using var writer=new FastBufferWriter(256,Allocator.Temp);writer.WriteValueSafe(recipient);writer.WriteValueSafe(-1);writer.WriteValueSafe(new FixedString128Bytes(""));
                writer.WriteValueSafe(false);registeredManager.CustomMessagingManager.SendNamedMessage(ApplyMessage,recipient,writer,NetworkDelivery.ReliableSequenced);}
        }
        void Broadcast(ulong playerId,SuitEntry suit,bool sound)
        {
            using var writer=new FastBufferWriter(256,Allocator.Temp);
            writer.WriteValueSafe(playerId);writer.WriteValueSafe(suit.Id);writer.WriteValueSafe(new FixedString128Bytes(suit.Key));writer.WriteValueSafe(sound);
            // The one writer is sent to every connected client except the server.
            foreach(var id in registeredManager.ConnectedClientsIds)if(id!=registeredManager.LocalClientId)registeredManager.CustomMessagingManager.SendNamedMessage(ApplyMessage,id,writer,NetworkDelivery.ReliableSequenced);
        }
        void OnApply(ulong sender,FastBufferReader reader)
        {
            // Accepted only from the server and only on clients that are not the server, since the
            // host has already applied the change.
            if(sender!=NetworkManager.ServerClientId||!registeredManager||registeredManager.IsServer||reader.Length>256)return;
            try{
                reader.ReadValueSafe(out ulong playerId);reader.ReadValueSafe(out int id);reader.ReadValueSafe(out FixedString128Bytes key);reader.ReadValueSafe(out bool sound);
                // A failure addressed to another player is ignored here.
                if(id<0){if(LocalPlayer&&LocalPlayer.actualClientId==playerId)Menu.Status="Unable to equip: move closer or install matching suits on the host.";return;}
                if(SuitCatalog.TryResolve(id,key.ToString(),out var suit))ApplyToPlayer(playerId,suit,sound);
                else if(LocalPlayer&&LocalPlayer.actualClientId==playerId)Menu.Status="This suit is missing locally. Install the same suit packs as the host.";
            }catch(Exception exception){Logger.LogWarning("Ignored malformed suit update: "+exception.Message);}
        }
        void ApplyToPlayer(ulong playerId,SuitEntry suit,bool sound)
        {
            // The player must still be controlled. If the player is gone, the update is dropped.
            var round=StartOfRound.Instance;var player=round?round.allPlayerScripts.FirstOrDefault(p=>p&&p.actualClientId==playerId&&p.isPlayerControlled):null;
            if(!player)return;
            // Do not force a switch when the player already has that suit.
            if(player.currentSuitID!=suit.Id)UnlockableSuit.SwitchSuitForPlayer(player,suit.Id,sound);
            if(player==LocalPlayer)Menu.Status="Wearing "+suit.Name;
        }
        void OnDestroy()
        {
            // Handlers go first, so no message arrives while the hidden objects are being
            // restored.
            UnregisterMessages();if(Menu)Menu.Close();if(Locker)Destroy(Locker);
            foreach(var h in FindObjectsOfType<HiddenSuit>(true))Destroy(h);
            // Puts back the states recorded before anything was first hidden.
            foreach(var p in hiddenRackRenderers)if(p.Key)p.Key.enabled=p.Value;
            foreach(var p in hiddenRackColliders)if(p.Key)p.Key.enabled=p.Value;
            foreach(var p in hiddenRackObjects)if(p.Key)p.Key.SetActive(p.Value);
            Harmony.UnpatchID(Id);
        }
        [HarmonyPatch(typeof(StartOfRound),"PositionSuitsOnRack"),HarmonyPostfix,HarmonyPriority(Priority.Last)]
        static void AfterPosition(){if(Instance)Instance.HideHangingSuits();}
        [HarmonyPatch(typeof(UnlockableSuit),"Update"),HarmonyPostfix,HarmonyPriority(Priority.Last)]
        static void AfterSuitUpdate(UnlockableSuit __instance)
        {
            if(!Instance||!__instance.gameObject.scene.IsValid())return;
            // Runs after every suit's Update, so the HiddenSuit is attached and enforced even
            // before the next scan.
            var hidden=__instance.GetComponent<HiddenSuit>();if(!hidden)hidden=__instance.gameObject.AddComponent<HiddenSuit>();hidden.Enforce();
        }
        [HarmonyPatch(typeof(UnlockableSuit),"SwitchSuitToThis"),HarmonyPrefix]
        static bool BlockRackSelection()=>!Instance;
        [HarmonyPatch(typeof(QuickMenuManager),"OpenQuickMenu"),HarmonyPrefix]
        static bool CloseLockerInsteadOfPause()
        {
            // The pause key closes an open locker menu and skips the pause menu.
            if(!Instance||!Instance.Menu)return true;if(Instance.Menu.IsOpen){Instance.Menu.Close();return false;}
            // Pause also stays blocked until SuppressPauseUntil, which the menu sets.
            return Time.unscaledTime>=Instance.Menu.SuppressPauseUntil;
        }
    }
}
