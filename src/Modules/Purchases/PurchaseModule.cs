/*
 * Makes item-button and microwave purchases wait for host approval of gold before the native
 * action runs. Harmony prefixes block the native call and pass it to Request. A client sends
 * packet 20 and keeps the purchase pending until grant 49 returns a token, while the host
 * authorizes itself directly. Execute then re-runs the native call with `replaying` set so the
 * prefix lets it through, and `charge`/`chargeOwner` decide which gold deductions ConsumeGold ties
 * to the purchase. Finish reports the outcome as packet 21 or as a direct ledger completion on the
 * host, and an epoch stamped on every packet makes stale messages fail to match.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2Cpp;
using Il2CppInterop.Runtime.Injection;
using Il2CppAssets.Scripts.Inventory__Items__Pickups.Items;
using Il2CppAssets.Scripts.Managers;

namespace Multibonk.Modules.Purchases;

using Multibonk.Net;

/// <summary>Shared purchase authority: the host spends a player's shared gold before the native item action runs.</summary>
public sealed class PurchaseModule : IModule
{
    private readonly PurchaseLedger ledger = new();
    /// <summary>
    /// Client purchases awaiting a grant, keyed by request number. Tick drops entries older than 15
    /// seconds.
    /// </summary>
    private readonly Dictionary<long, LocalPurchase> pending = new();
    /// <summary>
    /// Crafts in progress, keyed by microwave pointer. While an entry exists, Craft blocks further
    /// crafts on that microwave.
    /// </summary>
    private readonly Dictionary<IntPtr, LocalPurchase> crafts = new();
    private readonly Dictionary<long, float> grantedAt = new();
    /// <summary>
    /// Tokens the client has already executed, so a repeated grant cannot run twice. Once it holds
    /// 4096 tokens, every further grant is ignored until Reset.
    /// </summary>
    private readonly HashSet<long> executed = new();
    /// <summary>
    /// 0 means no world epoch yet, and Matches and Request refuse while it stays 0. The host takes
    /// values from epochCounter, and a client only takes values from packet 50.
    /// </summary>
    private long epoch;
    private long epochCounter;
    /// <summary>
    /// Not cleared by Reset, so request numbers keep increasing across worlds.
    /// </summary>
    private long requestCounter;
    private int seed;
    /// <summary>
    /// Starts at int.MinValue so the first EnsureWorld sees a scene change and initializes.
    /// </summary>
    private int scene = int.MinValue;
    private LocalPurchase? replaying;
    private LocalPurchase? charge;
    private long chargeOwner;
    /// <summary>
    /// Kind 0 is a merchant button and Kind 1 is a microwave craft. Receipt is created in Request
    /// before any authorization.
    /// </summary>
    internal sealed class LocalPurchase { public long Request, Token, Epoch; public int Kind, Cost; public UpgradeButton? Button; public InteractableMicrowave? Microwave; public EItem Item; public float Started; public PurchaseReceipt Receipt = null!; }

    public void Install(PacketRegistry registry)
    {
        registry.RegisterIncomingHost(20, Reserve); registry.RegisterIncomingHost(21, Result); registry.RegisterIncomingClient(49, Grant); registry.RegisterIncomingClient(50, Epoch);
        // A player who finishes loading after the epoch was set receives it directly, so that
        // player's packets can match.
        ModuleHost.Session.PlayerGameLoaded += player => { EnsureWorld(); if (Net.IsHost && epoch > 0 && player.Connection != null) player.Connection.Send(Packet(50)); };
    }
    public void OnSessionStart(bool isHost) => Reset();
    public void OnSessionEnd() => Reset();
    /// <summary>
    /// Clears the epoch to 0 but not the counters. A client then stays blocked until a newer epoch
    /// packet arrives.
    /// </summary>
    private void Reset(){ledger.Clear(); pending.Clear(); crafts.Clear(); grantedAt.Clear(); executed.Clear(); replaying = charge = null; chargeOwner = 0;epoch=0;scene=int.MinValue;}
    /// <summary>
    /// Rebuilds state only when the active scene handle or run seed differs. The host then bumps
    /// the epoch and sends it to every connected, loaded player.
    /// </summary>
    private void EnsureWorld(){int s = UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle, r = ModuleHost.Session.RunSeed;if(scene==s && seed==r)return;Reset();scene=s;seed=r;if(Net.IsHost){epoch=++epochCounter;foreach(var player in ModuleHost.Session.Players())if(player.Connection?.IsConnected==true&&ModuleHost.Session.IsPlayerGameLoaded(player.Uuid))player.Connection.Send(Packet(50));}}
    /// <summary>
    /// Expired client requests are dropped without running anything. On the host, a grant is
    /// retired when its remote player is gone or disconnected, or when it is older than 180
    /// seconds. Grants with connection 0 (the host's own) retire only by age.
    /// </summary>
    public void Tick(){if(!Net.InSession)return;EnsureWorld();foreach(var p in new List<LocalPurchase>(pending.Values))if(UnityEngine.Time.unscaledTime-p.Started>15){pending.Remove(p.Request);Log.Warn("[Purchase] Authority request timed out; native action was not run.");}if(!Net.IsHost)return;foreach(var grant in ledger.Active){var player=ModuleHost.Session.GetPlayer(grant.Player);if((grant.Connection!=0&&(player==null||player.Connection?.IsConnected!=true))||(grantedAt.TryGetValue(grant.Token,out float s)&&UnityEngine.Time.unscaledTime-s>180f)){ledger.Retire(grant.Connection);grantedAt.Remove(grant.Token);Log.Warn("[Purchase] Retired uncertain grant without refund.");}}}
    private PurchasePacket Packet(byte id)=>new(id){Seed=ModuleHost.Session.RunSeed,Stage=MapController.GetStageIndex(),Final=MapController.IsFinalBossStage(),Epoch=epoch};
    private bool Matches(PurchasePacket p)=>epoch>0 && p.Epoch==epoch && p.Seed==ModuleHost.Session.RunSeed&&p.Stage==MapController.GetStageIndex()&&p.Final==MapController.IsFinalBossStage();
    /// <summary>
    /// Read validates the packet before the host check, so a malformed packet throws even on the
    /// host. The client adopts only a strictly newer epoch for the same seed and stage, and
    /// discards any state tied to the old one.
    /// </summary>
    private void Epoch(NetReader r,Connection from){var p=PurchasePacket.Read(50,r);if(Net.IsHost)return;EnsureWorld();if(p.Seed==ModuleHost.Session.RunSeed&&p.Stage==MapController.GetStageIndex()&&p.Final==MapController.IsFinalBossStage()&&p.Epoch>epoch){pending.Clear();crafts.Clear();executed.Clear();epoch=p.Epoch;}}
    /// <summary>
    /// The sender must be connected, identified, loaded, a participant and alive, and the host
    /// itself must be gameplay-ready.
    /// </summary>
    private bool Active(Connection? from) => Net.IsHost && ModuleHost.Session.LocalGameplayReady && from?.IsConnected is true && from.PlayerUuid!=0 && ModuleHost.Session.IsPlayerGameLoaded(from.PlayerUuid) && ModuleHost.Session.GetPlayer(from.PlayerUuid) is { IsParticipant:true,IsDead:false };
    /// <summary>
    /// A reserve needs a positive request, a positive cost and no token. When it passes, a reply
    /// always goes back with the request, kind and cost echoed, and token 0 signals refusal.
    /// </summary>
    private void Reserve(NetReader r,Connection from){var p=PurchasePacket.Read(20,r);EnsureWorld();if(!Active(from)||!Matches(p)||p.Request<=0||p.Token!=0||p.Cost<=0)return;var g=Authorize(from.Id,from.PlayerUuid,p.Request,p.Kind,p.Cost);var response=Packet(49);response.Request=p.Request;response.Cost=p.Cost;response.Kind=p.Kind;response.Token=g?.Token??0;from.Send(response);}
    /// <summary>
    /// Refuses while a chest purchase is pending. The ledger receives TrySpendPurchaseGold as its
    /// spending step, and the issue time is recorded for Tick's age check.
    /// </summary>
    private PurchaseLedger.Grant? Authorize(int connection,ushort player,long request,int kind,int cost){if(ModuleHost.InteractableSync.HasPendingChestPurchase)return null;var g=ledger.Reserve(connection,player,request,kind,cost,ModuleHost.PlayerState.TrySpendPurchaseGold);if(g!=null)grantedAt[g.Token]=UnityEngine.Time.unscaledTime;return g;}
    /// <summary>
    /// The pending entry is removed whether the grant carries a token or a refusal. The grant must
    /// agree on epoch, kind and cost, so a grant with cost 60 for a request made at 50 is ignored.
    /// </summary>
    private void Grant(NetReader r,Connection? from){var p=PurchasePacket.Read(49,r);EnsureWorld();if(Net.IsHost||!Matches(p)||!pending.TryGetValue(p.Request,out var local)||local.Epoch!=p.Epoch||local.Kind!=p.Kind||local.Cost!=p.Cost)return;pending.Remove(p.Request);if(p.Token==0){Log.Info("[Purchase] Shared wallet refused native purchase.");return;}if(executed.Count>=4096||!executed.Add(p.Token))return;local.Token=p.Token;Execute(local);}
    /// <summary>
    /// Only result 0 passes true to Complete, together with the refund callback.
    /// </summary>
    private void Result(NetReader r,Connection? from){var p=PurchasePacket.Read(21,r);EnsureWorld();if(!Active(from)||!Matches(p)||p.Token<=0)return;ledger.Complete(from!.Id,from.PlayerUuid,p.Token,p.Result==0,ModuleHost.PlayerState.RefundPurchaseGold);grantedAt.Remove(p.Token);}
    /// <summary>
    /// Does nothing without a token. The host completes its own grant with connection 0, while a
    /// client reports the result in packet 21.
    /// </summary>
    private void Finish(LocalPurchase local,byte result){if(local.Token<=0)return;if(Net.IsHost)ledger.Complete(0,ModuleHost.Session.LocalUuid,local.Token,result==0,ModuleHost.PlayerState.RefundPurchaseGold);else{var p=Packet(21);p.Request=local.Request;p.Token=local.Token;p.Kind=local.Kind;p.Cost=local.Cost;p.Result=result;Net.SendToHost(p);}grantedAt.Remove(local.Token);}
    /// <summary>
    /// Blocks when there is no epoch, the local player is not ready, or the player is missing or
    /// dead (IsDead != false covers null). Only one request may be pending at a time, and cost must
    /// be 1..1000000, matching PurchasePacket.Read. A merchant receipt is keyed to the button
    /// pointer, and a craft receipt starts at 0 until BeginCook binds it. If sending fails, the
    /// pending entry is removed again.
    /// </summary>
    private void Request(LocalPurchase local)
    {
        EnsureWorld();if(epoch<=0 || !ModuleHost.Session.LocalGameplayReady || ModuleHost.Session.GetPlayer(ModuleHost.Session.LocalUuid)?.IsDead!=false){Log.Warn("[Purchase] Purchase epoch/player not ready; native mutation blocked.");return;}if(pending.Count!=0 || crafts.Count>=64||local.Cost<=0||local.Cost>1000000)return;local.Request=++requestCounter;local.Epoch=epoch;local.Started=UnityEngine.Time.unscaledTime;local.Receipt=new(local.Cost,local.Kind==0?local.Button!.Pointer.ToInt64():0);if(Net.IsHost){var receipt=Authorize(0,ModuleHost.Session.LocalUuid,local.Request,local.Kind,local.Cost);if(receipt==null)return;local.Token=receipt.Token;Execute(local);return;}pending[local.Request]=local;var p=Packet(20);p.Request=local.Request;p.Kind=local.Kind;p.Cost=local.Cost;if(!Net.SendToHost(p))pending.Remove(local.Request);
    }
    /// <summary>
    /// Returning true lets the native SelectUpgrade run. Outside a session, non-item or free
    /// buttons, and the replay of this button all pass through. Otherwise the native call is always
    /// blocked, and a request is made only when affordable, off cooldown and holding item data.
    /// </summary>
    internal bool Merchant(UpgradeButton button)
    {
        if(!Net.InSession||!button.isItem||button.price<=0||replaying?.Button?.Pointer==button.Pointer)return true;
        if((button.upgradePicker!=null&&button.upgradePicker.banishCooldownOverAtTime>UnityEngine.Time.time)||!button.canAfford||button.itemData==null)return false;
        Request(new(){Kind=0,Cost=button.price,Button=button,Item=button.itemData.eItem});
        return false;
    }
    /// <summary>
    /// Free crafts run natively. A microwave already crafting is blocked without a new request.
    /// </summary>
    internal bool Craft(InteractableMicrowave microwave,EItem item)
    {
        if(!Net.InSession||replaying?.Microwave?.Pointer==microwave.Pointer)return true;
        if(crafts.ContainsKey(microwave.Pointer))return false;
        int cost=microwave.GetPrice();
        if(cost==0)return true;
        Request(new(){Kind=1,Cost=cost,Microwave=microwave,Item=item});
        return false;
    }
    /// <summary>
    /// Re-checks the target because time passes between request and grant. If the button's price or
    /// item changed, or the object is inactive, it reports result 0 without acting.
    /// </summary>
    private void Execute(LocalPurchase local)
    {
        bool ok;
        try
        {
            ok = local.Kind==0
                ? local.Button!=null && local.Button.gameObject.activeInHierarchy && local.Button.isItem && (local.Button.upgradePicker==null || local.Button.upgradePicker.banishCooldownOverAtTime<=UnityEngine.Time.time) && local.Button.price==local.Cost && local.Button.itemData?.eItem==local.Item
                : local.Microwave!=null && local.Microwave.gameObject.activeInHierarchy && local.Microwave.GetPrice()==local.Cost;
        }
        catch { ok=false; }
        if (!ok) { Finish(local, 0); return; }
        // Saves and then restores the previous scope in finally, so an outer replay or charge
        // survives this call.
        var oldReplay=replaying;var oldCharge=charge;var oldOwner=chargeOwner;replaying=local;
        try
        {
            if(local.Kind==0)
            {
                // canAfford is forced true because affordability was already settled by the grant.
                // The original value is restored afterwards.
                charge=local;chargeOwner=local.Button!.Pointer.ToInt64();
                bool oldAfford=local.Button.canAfford;
                try{local.Button.canAfford=true;local.Button.SelectUpgrade();}
                finally{if(local.Button!=null)local.Button.canAfford=oldAfford;}
            }
            else {crafts[local.Microwave!.Pointer]=local;local.Microwave.UseMicrowave(local.Item);}
            // If SelectUpgrade returned without consuming the receipt, the outcome is reported as
            // uncertain (2). Crafts are settled later, when the coroutine ends.
            if(local.Kind==0 && !local.Receipt.Consumed)Finish(local,2);
        }
        catch(Exception e){Finish(local,2);if(local.Kind==1)crafts.Remove(local.Microwave!.Pointer);Log.Warn("[Purchase] Native action uncertain; no refund/retry: "+e.Message);}
        finally{replaying=oldReplay;charge=oldCharge;chargeOwner=oldOwner;}
    }
    /// <summary>
    /// True means this deduction belongs to the purchase being charged. Finish with result 1 fires
    /// when Consume reports the receipt as used up.
    /// </summary>
    internal bool ConsumeGold(int amount)
    {
        if(charge==null||!charge.Receipt.Matches(chargeOwner,amount))return false;
        if(charge.Receipt.Consume(chargeOwner,amount))Finish(charge,1);
        return true;
    }
    /// <summary>
    /// Each MoveNext step clears the charge. It re-arms only for this microwave's craft of the same
    /// item, once the receipt binds to this coroutine pointer. The previous pair is returned as
    /// Harmony state.
    /// </summary>
    internal object BeginCook(InteractableMicrowave._CookItem_d__36 coroutine)
    {
        var previous=(charge,chargeOwner);
        charge=null;chargeOwner=0;
        var microwave=coroutine.__4__this;
        if(microwave!=null&&crafts.TryGetValue(microwave.Pointer,out var local)&&local.Item==coroutine.itemToCreate&&local.Receipt.Bind(coroutine.Pointer.ToInt64())){charge=local;chargeOwner=coroutine.Pointer.ToInt64();}
        return previous;
    }
    /// <summary>
    /// When the coroutine finishes or throws, an unconsumed receipt is reported as 2 and the
    /// microwave is freed. The saved scope is then restored.
    /// </summary>
    internal void EndCook(object previous,bool ended,Exception? error)
    {
        if(charge!=null&&(ended||error!=null)){if(!charge.Receipt.Consumed)Finish(charge,2);crafts.Remove(charge.Microwave!.Pointer);}
        var (oldCharge,oldOwner)=((LocalPurchase?,long))previous;
        charge=oldCharge;chargeOwner=oldOwner;
    }
}
[HarmonyPatch(typeof(UpgradeButton),"SelectUpgrade")] internal static class MerchantPurchasePatch { private static bool Prefix(UpgradeButton __instance)=>ModuleHost.Purchases.Merchant(__instance); }
[HarmonyPatch(typeof(InteractableMicrowave),"UseMicrowave")] internal static class CraftPurchasePatch { private static bool Prefix(InteractableMicrowave __instance,EItem __0)=>ModuleHost.Purchases.Craft(__instance,__0); }
/// <summary>
/// MoveNext returning false means the coroutine ended. The finalizer returns the original
/// exception, so errors still propagate.
/// </summary>
[HarmonyPatch(typeof(InteractableMicrowave._CookItem_d__36),nameof(InteractableMicrowave._CookItem_d__36.MoveNext))] internal static class CraftChargeScopePatch { private static void Prefix(InteractableMicrowave._CookItem_d__36 __instance,out object __state)=>__state=ModuleHost.Purchases.BeginCook(__instance);private static Exception Finalizer(object __state,bool __result,Exception __exception){ModuleHost.Purchases.EndCook(__state,!__result,__exception);return __exception;} }
