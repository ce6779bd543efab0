/*
 * Runs one police ped through escorting a suspect ped into a vehicle, as a single state whose
 * Process is called each tick and branches on the private EscortStep field. If the suspect is
 * down, the cop waits for a get-up animation. The cop then lines up behind the suspect, attaches
 * it and walks with it, gets a vehicle and reserves a rear seat through TransportSeatRegistry,
 * walks to the matching door, opens it, steps back and tasks the suspect to enter. Retries and
 * fallbacks are driven by stored game-time deadlines: the other door, a safe coordinate, another
 * vehicle, or sending the suspect alone. Assist mode skips the cuffed and get-up animations and
 * the speech, and replaces several fallbacks with Fail.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using InteractV.Runtime.Arrest;
using System;
using System.Collections.Generic;
using StringTable = Localization.StringTable;

namespace AmbulanceStates
{
/// <summary>
/// Escort state that owns the suspect for its lifetime. Other code can read progress through
/// IsSuspectSeated and GetAssignedSeat, and can pause vehicle search with SetTransportEnabled.
/// </summary>
[StateAction("COP_ESCORT_SUSPECT"),EditorInfo("Cop Escort Suspect","Police")]
internal class FollowState:StateBase
{
/// <summary>
/// The ped being escorted. Process ends the state as soon as it is missing or dead.
/// </summary>
private readonly Ped suspect;
/// <summary>
/// May be null; every use goes through null checks or null-conditional access. Supplies the
/// preferred TransportVehicle and the SceneExecutor used for aborts.
/// </summary>
private readonly Interaction interaction;
private readonly Config config;
/// <summary>
/// When true, the suspect keeps its own animations, chatter and waiting speech are silent, and
/// several fallbacks call Fail rather than retrying.
/// </summary>
private readonly bool assistMode;
/// <summary>
/// When set, this is the only vehicle IsUsableVehicle accepts. Losing it makes DropVehicle and the
/// far-vehicle check call Fail, and DismissVehicle leaves it untouched.
/// </summary>
private readonly Vehicle fixedVehicle;
/// <summary>
/// The IK values below are passed unchanged to the native call in UpdateIkAndWalk.
/// </summary>
private const int IkBone=61163;
private const int IkIndex=4;
private const int IkFlags=4;
private const int IkBlendIn=0;
private const int IkBlendOut=-1;
/// <summary>
/// Gap between alternating cop and suspect lines in UpdateChatter. EnterVehicle also reuses it as
/// the time limit for the suspect walking alone.
/// </summary>
private const int ChatterIntervalMs=4000;
private const int WaitSpeechIntervalMs=9000;
/// <summary>
/// Throttle for full vehicle searches, for the skip window on a refused assigned vehicle, and for
/// MoveOffRoad repaths.
/// </summary>
private const int VehicleSearchIntervalMs=3000;
private const int CuffAnimIntervalMs=1000;
/// <summary>
/// Doors 0 to 3 are scanned by RecordOpenDoors and CloseExtraDoors; door index 5 is never among
/// them.
/// </summary>
private const int DoorCount=4;
/// <summary>
/// Game time at which the cop was first seen still. Zero means the cop is currently counted as
/// moving.
/// </summary>
private int stillSince;
/// <summary>
/// Current stage; the default value Approach is the first stage run.
/// </summary>
private EscortStep step;
/// <summary>
/// Earliest game time for the next FindTransportVehicleFor call. Zero lets the next UpdateTransport
/// search at once.
/// </summary>
private int nextVehicleSearchTime;
/// <summary>
/// Handle of an assigned vehicle that failed a reservation. UpdateTransport ignores it until
/// skipVehicleUntil.
/// </summary>
private int skippedVehicleHandle;
private int skipVehicleUntil;
/// <summary>
/// Created lazily by Approach and Realign. It is nulled whenever alignment succeeds or fails, so
/// the next attempt starts fresh.
/// </summary>
private PedAligner aligner;
private Vehicle vehicle;
/// <summary>
/// World spot beside the chosen door, computed by UpdateDoorPosition. Vector3.Zero marks it as
/// unknown.
/// </summary>
private Vector3 doorPosition;
private int stepStartTime;
private int nextAttachTime;
private int nextRepathTime;
/// <summary>
/// Ground height difference used at the last attach. AttachSuspect re-attaches when it drifts by
/// more than 0.1.
/// </summary>
private float attachHeight;
/// <summary>
/// True while this state believes the suspect is attached. BeginSeatCheck clears it so
/// UpdateSeatCheck realigns before attaching again.
/// </summary>
private bool attached;
private bool suspectSeated;
private bool getUpStarted;
private bool doorStepStarted;
private int doorStepStartTime;
/// <summary>
/// Ensures the door-open task in UpdateSeatSuspect is issued only once per SeatSuspect entry.
/// DropVehicle and the door-retry path clear it.
/// </summary>
private bool doorOpenRequested;
private bool enterRequested;
private bool enterSpeechPlayed;
private int enterAttempts;
/// <summary>
/// Last time the suspect was tasked to enter or was seen entering. Enter retries wait 1500 ms after
/// it.
/// </summary>
private int lastEnterTime;
private int nextDoorTime;
private int doorRetries;
/// <summary>
/// Last time lowestDoorRatio improved. In Transported, 2000 ms without improvement ends the wait
/// for the door.
/// </summary>
private int doorRatioChangedTime;
/// <summary>
/// Comma-joined list of the doors closed on the previous pass, used only to avoid logging the same
/// set twice.
/// </summary>
private string lastClosedDoors;
private int nextStallLogTime;
private int nextDiagnosticTime;
private string lastDiagnostic;
private int nextLookTime;
private int nextChatterTime;
private int nextFarLogTime;
/// <summary>
/// Counts fine-positioning tasks issued by RealignBehindSuspect; after two it stops issuing them.
/// </summary>
private int realignAttempts;
/// <summary>
/// Consecutive PedAligner failures farther than 3 m from the suspect; the third triggers the
/// escalation in HandleAlignFailure.
/// </summary>
private int alignFailures;
private int realignProgressTime;
/// <summary>
/// Suspect position when the attach happens. LogTransportStart compares against it once to log how
/// far the suspect moved.
/// </summary>
private Vector3 transportStartPosition;
private bool transportStartPending;
private Vector3 lastSeatTarget;
private bool hasSeatTarget;
private int seatTargetProgressTime;
private int walkProgressTime;
/// <summary>
/// TryOtherSide and TrySafeDoorPosition are each tried once per stall cycle. HandleWalkStall and
/// the vehicle swap reset these flags.
/// </summary>
private bool triedOtherSide;
private bool triedSafeCoord;
private int walkStallCount;
/// <summary>
/// The vehicle swap in HandleWalkStall happens at most once for the whole life of the state.
/// </summary>
private bool vehicleSwapTried;
private int selfEnterStartTime;
/// <summary>
/// Set while the suspect has been detached and sent to the door on its own. The Realign step clears
/// its tasks before escorting resumes.
/// </summary>
private bool suspectWalkingAlone;
private bool steppingBack;
private Vector3 stepBackTarget;
private int stepBackStartTime;
private int nextWaitSpeechTime;
/// <summary>
/// The first due time only arms this flag, so the first waiting line plays one full interval after
/// waiting begins.
/// </summary>
private bool waitSpeechArmed;
private int nextSidewalkTime;
/// <summary>
/// Set when the suspect is first found in the vehicle. Transported runs FinalizeSeat once the entry
/// task check stops reporting.
/// </summary>
private bool pendingSeatFix;
private bool cuffAnimReapplied;
private int nextCuffAnimTime;
private int nextDriverCallTime;
/// <summary>
/// Seat reserved through TransportSeatRegistry; None means no reservation. Many steps drop the
/// vehicle when they see None.
/// </summary>
private VehicleSeat seat=VehicleSeat.None;
/// <summary>
/// Door that belongs to the seat: 2 for LeftRear, 3 for RightRear, 5 for any other seat (see
/// TryReserveSeat).
/// </summary>
private int doorIndex=2;
/// <summary>
/// Last door index logged by LogDoorChoice, so each new door choice is logged once.
/// </summary>
private int loggedDoorIndex=-1;
private string doorSource=StringTable.TextSlot104();
/// <summary>
/// Smallest open ratio seen for the chosen door while waiting for it to close after seating.
/// </summary>
private float lowestDoorRatio=1f;
/// <summary>
/// Which doors were already open when SeatSuspect began, so CloseExtraDoors leaves them open.
/// </summary>
private readonly bool[] doorsOpenBefore=new bool[DoorCount];
private bool copSpeaksNext=true;
/// <summary>
/// float.MaxValue means no distance has been measured yet, so the first sample always counts as
/// progress.
/// </summary>
private float bestRealignDistance=float.MaxValue;
private float bestSeatTargetDistance=float.MaxValue;
private float bestWalkDistance=float.MaxValue;
/// <summary>
/// Toggled from outside through SetTransportEnabled. When false, UpdateTransport parks the escort
/// off the road instead of looking for a vehicle.
/// </summary>
private bool transportEnabled=true;
/// <summary>
/// The cop hold dictionary is chosen per tick from the cop's gender; any gender other than Female
/// uses the male set.
/// </summary>
private string CopHoldDict=>this.Ped.Gender!=Gender.Female?CopHoldDictMale:CopHoldDictFemale;
public override string DisplayName=>StringTable.bth();
public override System.Drawing.Color DebugColor=>System.Drawing.Color.Teal;
public override bool IsBlocking=>true;
public bool IsSuspectSeated()=>this.suspectSeated;
public VehicleSeat GetAssignedSeat()=>this.seat;
public override IReadOnlyCollection<int> OwnedCrewHandles=>InteractEngine.GTA.Fsm.StateBase.LiveHandles(new Ped[] { this.suspect });
public FollowState(Ped ped,int priority,Ped suspect,Interaction interaction,Config config,bool assistMode=false,Vehicle fixedVehicle=null):base(ped,priority) {
this.suspect=suspect; this.interaction=interaction; this.config=config; this.assistMode=assistMode; this.fixedVehicle=fixedVehicle;
}
/// <summary>
/// Requests all four dictionaries up front so later animation calls are more likely to find them
/// ready. It also marks the area around the suspect and freezes reactions for both peds. Process
/// depends on stepStartTime being set here.
/// </summary>
public override void OnEnter() {
Status = assistMode ? StringTable.bti() : StringTable.btI();
Function.Call((Hash)0xD3BD40951412FEF6,CuffedDict);
Function.Call((Hash)0xD3BD40951412FEF6,GetUpDict);
Function.Call((Hash)0xD3BD40951412FEF6,this.CopHoldDict);
Function.Call((Hash)0xD3BD40951412FEF6,WalkDict);
// Only assist mode requests this extra set. ApplyAssistWalk checks that it is loaded before using
// it.
if (this.assistMode&&this.suspect!=null&&this.suspect.Exists()) {
Function.Call((Hash)0x6EA47DAE7FAD0EED,StringTable.aLb());
}
if (this.suspect!=null&&this.suspect.Exists()) {
global::Animations.ArrestArea.StartArrestArea(this.suspect.Position,this.config.ArrestAreaBlockRadius,this.config,StringTable.btJ(),null);
}
this.BlockPermanentEventsForState();
Function.Call((Hash)0x9F8AA94D6D97DBF4,this.Ped.Handle,true);
if (this.suspect!=null&&this.suspect.Exists()) {
this.suspect.BlockPermanentEvents=true;
Function.Call((Hash)0x9F8AA94D6D97DBF4,this.suspect.Handle,true);
// Puts the suspect in the cuffed idle at once unless assist mode, a vehicle or the step rules it
// out.
this.EnsureCuffedAnim();
}
this.stepStartTime=Game.GameTime;
}
/// <summary>
/// Per-tick entry point. The guards below run in order before any step code, so a step handler can
/// assume both peds exist and are alive.
/// </summary>
public override void Process() {
if (this.IsDone) {
return;
}
if (this.Ped==null||!this.Ped.Exists()||this.Ped.IsDead) {
this.IsDone=true;
return;
}
// Only SeatSuspect tolerates the cop being in a vehicle, because it handles a cop who climbed in
// while opening the door.
if (this.Ped.IsInVehicle()&&this.step!=EscortStep.SeatSuspect) {
this.IsDone=true;
return;
}
if (this.suspect==null||!this.suspect.Exists()||this.suspect.IsDead) {
this.IsDone=true;
return;
}
// The suspect may be in a vehicle only in the steps that expect it to enter or be inside. Anywhere
// else that means something outside took over, and the state ends.
if (this.step!=EscortStep.ReleaseSuspect&&this.step!=EscortStep.Transported&&this.step!=EscortStep.EnterVehicle&&this.suspect.IsInVehicle()) {
this.IsDone=true;
return;
}
if (this.CheckAbandonDistance()) {
return;
}
switch (this.step) {
case EscortStep.Approach:
this.UpdateApproach();
break;
case EscortStep.ApproachCheck:
this.UpdateApproachCheck();
break;
case EscortStep.Realign:
this.UpdateRealign();
break;
case EscortStep.Transport:
this.UpdateTransport();
break;
case EscortStep.WalkToVehicle:
this.UpdateWalkToVehicle();
break;
case EscortStep.EnterVehicle:
this.UpdateEnterVehicle();
break;
case EscortStep.SeatSuspect:
this.UpdateSeatSuspect();
break;
case EscortStep.SeatCheck:
this.UpdateSeatCheck();
break;
case EscortStep.Seated:
this.UpdateSeated();
break;
case EscortStep.ReleaseSuspect:
this.UpdateReleaseSuspect();
break;
case EscortStep.Transported:
this.UpdateTransported();
break;
}
}
/// <summary>
/// First step. Moves the cop to the escort spot with PedAligner, then goes to ApproachCheck when
/// the suspect is prone or ragdolled, or straight to Realign otherwise.
/// </summary>
private void UpdateApproach() {
if (this.IsAligned()) {
this.aligner=null;
this.step=(this.IsSuspectDown() ? EscortStep.ApproachCheck : EscortStep.Realign);
this.stepStartTime=Game.GameTime;
return;
}
if (this.aligner==null) {
this.aligner=new PedAligner(this.Ped,this.suspect,-AlignOffset.Y,false,-AlignOffset.X,0f,true,0f,0f,0f,false,false);
}
PedAligner.Status alignStatus=this.aligner.Update();
if (alignStatus==PedAligner.Status.Moving) {
this.LookAtSuspect();
this.EnsureCuffedAnim();
this.Status=string.Format(StringTable.btK(),this.aligner.DistanceToSpot);
return;
}
// Any status other than Moving or Failed counts as arrival. A failure moves on only when
// HandleAlignFailure accepts it.
if (alignStatus!=PedAligner.Status.Failed||this.HandleAlignFailure(StringTable.btj())) {
this.step=(this.IsSuspectDown() ? EscortStep.ApproachCheck : EscortStep.Realign);
this.stepStartTime=Game.GameTime;
}
}
/// <summary>
/// Waits for the get-up dictionary, plays the get-up clip once, then moves on when the clip is near
/// its end and the suspect stands, or after 8 s without assist mode.
/// </summary>
private void UpdateApproachCheck() {
// Keeps re-requesting the dictionary and returns each tick until the check passes.
if (!Function.Call<bool>((Hash)0xD031A9162D01088C,GetUpDict)) {
Function.Call((Hash)0xD3BD40951412FEF6,GetUpDict);
return;
}
if (!this.getUpStarted) {
this.getUpStarted=true;
this.suspect.Task.ClearAll();
if (!this.assistMode) {
Function.Call((Hash)0xEA47FE3719165B94,this.suspect.Handle,GetUpDict,GetUpClip,4f,-4f,-1,0,0f,false,false,false);
}
}
// Assist mode treats the clip as finished because it never started one. It still needs the suspect
// to be standing, and has no timeout.
float progress=this.assistMode ? 1f : Function.Call<float>((Hash)0x346D81500D088F42,this.suspect.Handle,GetUpDict,GetUpClip);
// Example: progress 0.93 gives animDone true; progress 0.5 with the clip no longer playing also
// gives true.
bool animDone=progress>=0.9f||this.assistMode||!Function.Call<bool>((Hash)0x1F0B79228E461EC9,this.suspect.Handle,GetUpDict,GetUpClip,3);
bool standing=!this.suspect.IsProne&&!this.suspect.IsRagdoll&&!this.suspect.IsGettingUp;
bool timedOut=!this.assistMode&&Game.GameTime-this.stepStartTime>8000;
if ((animDone&&standing)||timedOut) {
if (timedOut) {
InteractV.Helpers.DebugUtils.Log(this.config,string.Format(StringTable.btk(),this.Ped.Handle,progress));
}
// Stops a clip still playing after a timeout or near its end, so it does not fight the escort
// animations.
if (Function.Call<bool>((Hash)0x1F0B79228E461EC9,this.suspect.Handle,GetUpDict,GetUpClip,3)) {
Function.Call((Hash)0x97FF36A1D40EA00A,this.suspect.Handle,GetUpDict,GetUpClip,-4f);
}
this.step=EscortStep.Realign;
this.stepStartTime=Game.GameTime;
}
else {
this.Status=StringTable.btL();
}
}
/// <summary>
/// Brings the cop into the escort offset, first with PedAligner and then with fine tasks from
/// RealignBehindSuspect. It then attaches the suspect and starts Transport.
/// </summary>
private void UpdateRealign() {
if (this.IsAligned()) {
this.aligner=null;
this.alignFailures=0;
}
else {
if (this.aligner==null) {
this.aligner=new PedAligner(this.Ped,this.suspect,-AlignOffset.Y,false,-AlignOffset.X,0f,true,0f,0f,0f,false,false);
}
PedAligner.Status alignStatus=this.aligner.Update();
if (alignStatus==PedAligner.Status.Moving) {
this.LookAtSuspect();
this.Status=string.Format(StringTable.btM(),this.aligner.DistanceToSpot);
return;
}
// A failure that HandleAlignFailure rejects returns here; the nulled aligner is rebuilt on the
// next tick.
if (alignStatus==PedAligner.Status.Failed&&!this.HandleAlignFailure(StringTable.btl())) {
return;
}
}
// Clears the solo walk started by SendSuspectToVehicle before the escort resumes.
if (this.suspectWalkingAlone&&this.suspect!=null&&this.suspect.Exists()) {
this.suspect.Task.ClearAll();
this.suspectWalkingAlone=false;
}
if (!this.RealignBehindSuspect(StringTable.btl())) {
return;
}
this.Ped.Task.ClearAll();
this.EnsureCuffedAnim();
// Captured just before the forced attach so LogTransportStart can report how far the attach moved
// the suspect.
this.transportStartPosition=this.suspect.Position;
this.transportStartPending=true;
this.AttachSuspect(true);
this.step=EscortStep.Transport;
this.stepStartTime=Game.GameTime;
this.Status=StringTable.btm();
InteractV.Helpers.DebugUtils.Log(this.config,string.Format(StringTable.btN(),this.Ped.Handle,this.suspect.Handle));
}
/// <summary>
/// Gives up when the cop is too far from the suspect during the two approach steps only. The limit
/// comes from config, or 45 when config is null. Example: distance 50 with limit 45 requests a
/// scene abort and ends the state.
/// </summary>
private bool CheckAbandonDistance() {
if (this.step!=EscortStep.Approach&&this.step!=EscortStep.ApproachCheck) {
return false;
}
float limit=this.config?.ArrestAbandonDistance ?? 45f;
float distance=this.Ped.Position.DistanceTo(this.suspect.Position);
if (distance<=limit) {
return false;
}
InteractV.Helpers.DebugUtils.Log(this.config,string.Format(StringTable.btn(),this.Ped.Handle,this.suspect.Handle,distance)+string.Format(StringTable.btO(),limit));
this.interaction?.SceneExecutor?.RequestAbort(string.Format(StringTable.bto(),this.suspect.Handle,distance));
this.IsDone=true;
return true;
}
/// <summary>
/// Decides whether a PedAligner failure may proceed. It returns true when within 3 m; otherwise it
/// counts up to three failures. On the third, assist mode fails, and normal mode tries to send the
/// suspect alone to a reserved vehicle, or else proceeds anyway. Fewer failures reset realignment
/// and return false so the aligner is rebuilt.
/// </summary>
private bool HandleAlignFailure(string phase) {
float distance=this.Ped.Position.DistanceTo(this.suspect.Position);
string reason=this.aligner?.FailureReason ?? StringTable.Jl();
this.aligner=null;
if (distance<=3f) {
InteractV.Helpers.DebugUtils.Log(this.config,string.Format(StringTable.btP(),this.Ped.Handle,phase,reason,distance));
this.alignFailures=0;
return true;
}
this.alignFailures++;
if (this.alignFailures>=3) {
if (this.assistMode) {
this.Fail(string.Format(StringTable.btp(),phase,reason,distance));
return false;
}
InteractV.Helpers.DebugUtils.Log(this.config,string.Format(StringTable.btQ(),this.Ped.Handle,phase,this.alignFailures,reason,distance));
this.TryReserveAnyVehicle();
// A successful reservation switches to the solo-walk path, and the caller must not advance the
// step.
if (this.vehicle!=null && this.vehicle.Exists() && this.seat!=VehicleSeat.None) {
this.SendSuspectToVehicle();
return false;
}
InteractV.Helpers.DebugUtils.Log(this.config,string.Format(StringTable.btq(),this.Ped.Handle,phase,distance));
this.alignFailures=0;
return true;
}
InteractV.Helpers.DebugUtils.Log(this.config,string.Format(StringTable.btR(),this.Ped.Handle,phase,reason,distance,this.alignFailures,3));
this.ResetRealign();
return false;
}
/// <summary>
/// Tries the fixed vehicle only when one is set; otherwise the interaction's assigned vehicle, then
/// a fresh search. this.vehicle is set only when a seat is reserved, but seat and doorIndex are
/// overwritten by each TryReserveSeat call either way.
/// </summary>
private void TryReserveAnyVehicle() {
if (this.fixedVehicle!=null) {
if (this.IsUsableVehicle(this.fixedVehicle) && this.TryReserveSeat(this.fixedVehicle)) {
this.vehicle=this.fixedVehicle;
}
return;
}
Vehicle assigned=this.interaction?.TransportVehicle;
if (assigned!=null && assigned.Exists() && this.IsUsableVehicle(assigned) && this.TryReserveSeat(assigned)) {
this.vehicle=assigned;
return;
}
Vehicle found=global::Support.ReactionStateFactory.FindTransportVehicleFor(this.interaction,this.config,this.suspect);
if (found!=null && found.Exists() && this.IsUsableVehicle(found) && this.TryReserveSeat(found)) {
this.vehicle=found;
}
}
/// <summary>
/// Alternates lines between cop and suspect every ChatterIntervalMs. The cop speaks first because
/// copSpeaksNext starts true.
/// </summary>
private void UpdateChatter() {
if (this.assistMode) {
return;
}
if (this.Ped==null||!this.Ped.Exists()||this.suspect==null||!this.suspect.Exists()) {
return;
}
if (Game.GameTime<this.nextChatterTime) {
return;
}
this.nextChatterTime=Game.GameTime+ChatterIntervalMs;
if (this.copSpeaksNext) {
global::Support.PedSpeech.PlaySpeech(this.Ped,StringTable.btr(),StringTable.kF());
}
else {
global::Support.PedSpeech.PlaySpeech(this.suspect,StringTable.kD(),StringTable.kF());
}
this.copSpeaksNext=!this.copSpeaksNext;
}
/// <summary>
/// Re-issues the look native no more than every 1500 ms, passing 2000 as its duration.
/// </summary>
private void LookAtSuspect() {
if (this.Ped==null||!this.Ped.Exists()||this.suspect==null||!this.suspect.Exists()) {
return;
}
if (Game.GameTime<this.nextLookTime) {
return;
}
this.nextLookTime=Game.GameTime+1500;
Function.Call((Hash)0x69F4BE8C8CC4796C,this.Ped.Handle,this.suspect.Handle,2000,2048,3);
}
/// <summary>
/// Fine-positions the cop behind the suspect and returns true when aligned within 0.25, or when it
/// gives up. The first call tasks at once; later tasks wait until the best distance has not
/// improved by 0.05 for 2500 ms. After two tasks it stops: assist mode fails, otherwise it returns
/// true and continues misaligned.
/// </summary>
private bool RealignBehindSuspect(string phase) {
this.LookAtSuspect();
this.UpdateChatter();
if (this.IsAligned()) {
return true;
}
Vector3 target=this.GetRealignTarget();
float distance=this.GetAlignDistance();
this.Status=string.Format(StringTable.btS(),distance);
if (distance<this.bestRealignDistance - 0.05f) {
this.bestRealignDistance=distance;
this.realignProgressTime=Game.GameTime;
}
bool stalled=Game.GameTime-this.realignProgressTime>=2500;
// Example: a task issued at 10000 with no 0.05 gain blocks until 12500, and the second task goes
// out then.
if (this.realignAttempts>0&&!stalled) {
return false;
}
if (this.realignAttempts>=2) {
if (this.assistMode) {
this.Fail(string.Format(StringTable.bts(),phase,distance));
return false;
}
InteractV.Helpers.DebugUtils.Log(this.config,string.Format(StringTable.btT(),this.Ped.Handle,phase,this.realignAttempts,distance));
return true;
}
this.realignAttempts++;
this.bestRealignDistance=distance;
this.realignProgressTime=Game.GameTime;
// Passes the suspect's heading, so the cop ends up facing the same way as the suspect.
Function.Call((Hash)0xD76B57B44F1E6F8B,this.Ped.Handle,target.X,target.Y,target.Z,0.8f,-1,this.suspect.Heading,0.03f);
if (this.realignAttempts>1) {
InteractV.Helpers.DebugUtils.Log(this.config,string.Format(StringTable.btt(),this.Ped.Handle,phase,distance,this.realignAttempts,2));
}
return false;
}
/// <summary>
/// Clears the attempt count and distance baseline so the next RealignBehindSuspect call tasks at
/// once.
/// </summary>
private void ResetRealign() {
this.realignAttempts=0;
this.bestRealignDistance=float.MaxValue;
this.realignProgressTime=Game.GameTime;
}
/// <summary>
/// Logs once per attach how far the suspect moved and its offset from the cop, then clears the
/// pending flag.
/// </summary>
private void LogTransportStart() {
if (!this.transportStartPending) {
return;
}
this.transportStartPending=false;
Vector3 offset=this.GetSuspectOffset();
InteractV.Helpers.DebugUtils.Log(this.config,string.Format(StringTable.btU(),this.Ped.Handle,this.suspect.Handle,this.transportStartPosition.DistanceTo(this.suspect.Position))+string.Format(StringTable.btu(),offset.X,offset.Y,offset.Z));
}
/// <summary>
/// Gives up on the current vehicle and returns to Transport with a clean reservation state. With a
/// fixed vehicle, this fails the state instead.
/// </summary>
private void DropVehicle(string reason) {
if (this.fixedVehicle!=null) {
this.Fail(StringTable.btV()+reason);
return;
}
bool missing=this.vehicle==null||!this.vehicle.Exists();
string cause=missing ? StringTable.btw() : this.seat==VehicleSeat.None ? StringTable.btW() : StringTable.btv();
InteractV.Helpers.DebugUtils.Log(this.config,string.Format(StringTable.btX(),this.Ped.Handle,reason,cause)+(missing ? StringTable.IQ() : string.Format(StringTable.btx(),this.vehicle.Handle,this.vehicle.Position.DistanceTo(this.suspect.Position)))+StringTable.btY());
// The interaction's shared vehicle is cleared only when it is this same vehicle and is no longer
// usable, so a vehicle that is merely inconvenient stays assigned.
if (this.interaction!=null && this.vehicle!=null && this.vehicle.Exists() && this.interaction.TransportVehicle!=null && this.interaction.TransportVehicle.Handle==this.vehicle.Handle && !this.IsUsableVehicle(this.vehicle)) {
this.interaction.TransportVehicle=null;
}
this.DismissVehicle(this.vehicle);
this.vehicle=null;
this.seat=VehicleSeat.None;
this.nextVehicleSearchTime=0;
this.nextDriverCallTime=0;
this.skippedVehicleHandle=0;
this.skipVehicleUntil=0;
this.doorRetries=0;
this.doorStepStarted=false;
this.doorOpenRequested=false;
this.enterRequested=false;
this.steppingBack=false;
this.suspectWalkingAlone=false;
this.step=EscortStep.Transport;
this.stepStartTime=Game.GameTime;
this.KeepEscortPose();
this.Status=StringTable.bty();
}
/// <summary>
/// Releases a vehicle the escort no longer needs. It turns off the siren, ends persistence, and
/// frees its driver from tasks and blocked events, unless the vehicle is fixed or the driver is
/// excluded or owned by another registered state.
/// </summary>
private void DismissVehicle(Vehicle target) {
if (this.fixedVehicle!=null) {
return;
}
if (target==null||!target.Exists()) {
return;
}
Ped driver=target.Driver;
// A driver that passes PedQuery.IsExcludedPed leaves the vehicle untouched, siren and persistence included.
if (driver!=null && driver.Exists() && global::Support.PedQuery.IsExcludedPed(driver)) {
InteractV.Helpers.DebugUtils.Log(this.config,string.Format(StringTable.btZ(),this.Ped.Handle,target.Handle,driver.Handle));
return;
}
target.IsSirenActive=false;
target.IsPersistent=false;
target.MarkAsNoLongerNeeded();
if (driver==null||!driver.Exists()||driver.IsDead||driver.IsPlayer) {
return;
}
string stateName;
// A driver that already has a registered state belongs to that state, so it is left as is.
if (global::Support.PedStateRegistry.TryGetStateName(driver,out stateName,null)) {
return;
}
driver.Task.ClearAll();
global::Support.RoadPositioning.ApplyPedStability(driver);
Function.Call((Hash)0x480142959D337D00,driver.Handle,target.Handle,15f,786603);
driver.BlockPermanentEvents=false;
Function.Call((Hash)0x9F8AA94D6D97DBF4,driver.Handle,false);
driver.IsPersistent=false;
InteractV.Helpers.DebugUtils.Log(this.config,string.Format(StringTable.btz(),this.Ped.Handle,target.Handle));
}
/// <summary>
/// Holds the escorted suspect while a vehicle is found. With transport disabled it only parks and
/// waits. Otherwise it tries the fixed vehicle, then the assigned vehicle (unless currently
/// skipped), then a search every VehicleSearchIntervalMs. The first reserved seat starts
/// WalkToVehicle.
/// </summary>
private void UpdateTransport() {
TransportSeatRegistry.NotifyProgress(this.suspect);
this.LogTransportStart();
if (!this.GetTransportEnabled()) {
this.MoveOffRoad();
this.KeepEscortPose();
this.UpdateWaitSpeech();
this.Status=StringTable.bUA();
return;
}
if (this.fixedVehicle!=null) {
if (!this.IsUsableVehicle(this.fixedVehicle)) {
this.Fail(StringTable.bUa());
return;
}
if (!this.TryReserveSeat(this.fixedVehicle)) {
this.Fail(StringTable.bUB());
return;
}
this.BeginWalkToVehicle(this.fixedVehicle);
InteractV.Helpers.DebugUtils.Log(this.config,string.Format(StringTable.bUb(),this.Ped.Handle,this.suspect.Handle,this.fixedVehicle.Handle,this.seat));
return;
}
// Forgets a stale vehicle reference so the assigned-vehicle branch below can run.
if (this.vehicle!=null) {
if (!this.vehicle.Exists() || !this.IsUsableVehicle(this.vehicle)) {
this.vehicle=null;
}
}
bool triedAssigned=false;
Vehicle assigned=this.interaction?.TransportVehicle;
if (this.vehicle==null && assigned!=null && assigned.Exists() && assigned.Handle!=this.skippedVehicleHandle && Game.GameTime>=this.skipVehicleUntil && this.IsUsableVehicle(assigned)) {
triedAssigned=true;
if (this.TryReserveSeat(assigned)) {
this.BeginWalkToVehicle(assigned);
return;
}
}
if (Game.GameTime>=this.nextVehicleSearchTime) {
this.nextVehicleSearchTime=Game.GameTime+VehicleSearchIntervalMs;
Vehicle found=global::Support.ReactionStateFactory.FindTransportVehicleFor(this.interaction,this.config,this.suspect);
if (found!=null && found.Exists()) {
triedAssigned=true;
if (this.TryReserveSeat(found)) {
this.BeginWalkToVehicle(found);
return;
}
}
if (found==null) {
InteractV.Helpers.DebugUtils.Log(this.config,string.Format(StringTable.bUC(),this.Ped.Handle));
}
else if (!found.Exists()) {
InteractV.Helpers.DebugUtils.Log(this.config,string.Format(StringTable.bUc(),this.Ped.Handle,found.Handle));
}
else {
InteractV.Helpers.DebugUtils.Log(this.config,string.Format(StringTable.bUD(),this.Ped.Handle,found.Handle));
}
}
// After a refused reservation, the assigned vehicle is skipped for one search interval, so it is
// not retried every tick.
if (triedAssigned && assigned!=null && assigned.Exists()) {
this.skippedVehicleHandle=assigned.Handle;
this.skipVehicleUntil=Game.GameTime+VehicleSearchIntervalMs;
}
this.KeepEscortPose();
this.UpdateWaitSpeech();
this.Status=StringTable.bUd();
}
/// <summary>
/// Plays a waiting line every WaitSpeechIntervalMs, skipping the first due time. Example: first
/// call at 5000 only arms; the line plays at 14000, then every 9000.
/// </summary>
private void UpdateWaitSpeech() {
if (this.assistMode) {
return;
}
if (Game.GameTime<this.nextWaitSpeechTime) {
return;
}
this.nextWaitSpeechTime=Game.GameTime+WaitSpeechIntervalMs;
if (!this.waitSpeechArmed) {
this.waitSpeechArmed=true;
return;
}
global::Support.PedSpeech.PlaySpeech(this.Ped,StringTable.aLN(),StringTable.kF());
}
public bool GetTransportEnabled() {
return this.transportEnabled;
}
public void SetTransportEnabled(bool enabled) {
this.transportEnabled=enabled;
}
/// <summary>
/// At most every 3000 ms, and only when the native test at the cop's position returns true, walks
/// toward the next sidewalk point. It falls back to a spot 2.5 m to the cop's right when no point
/// comes back or the point is over 25 m away. Targets under 1 m are ignored.
/// </summary>
private void MoveOffRoad() {
if (this.Ped==null||!this.Ped.Exists()) {
return;
}
if (Game.GameTime<this.nextSidewalkTime) {
return;
}
this.nextSidewalkTime=Game.GameTime+VehicleSearchIntervalMs;
if (!Function.Call<bool>((Hash)0x125BF4ABFC536B09,this.Ped.Position.X,this.Ped.Position.Y,this.Ped.Position.Z,0)) {
return;
}
Vector3 target=World.GetNextPositionOnSidewalk(this.Ped.Position);
if (target==Vector3.Zero||target.DistanceTo(this.Ped.Position)>25f) {
target=this.Ped.Position+this.Ped.RightVector*2.5f;
}
if (target.DistanceTo(this.Ped.Position)<1f) {
return;
}
Function.Call((Hash)0x15D3A79D4E44B913,this.Ped.Handle,target.X,target.Y,target.Z,1f,-1,0.5f,true,0f);
InteractV.Helpers.DebugUtils.LogState(this.config,string.Format(StringTable.bUE(),this.Ped.Handle),string.Format(StringTable.bUe(),this.Ped.Handle,(this.suspect!=null ? this.suspect.Handle : 0))+StringTable.bUF());
}
/// <summary>
/// Walks the escort to the cop door spot; within 1.5 m it switches to SeatSuspect. Over 120 m the
/// vehicle is abandoned. From 60 to 120 m the driver is called toward the suspect every 8 s while
/// the escort waits. No progress for 6 s hands over to HandleWalkStall.
/// </summary>
private void UpdateWalkToVehicle() {
TransportSeatRegistry.NotifyProgress(this.suspect);
if (this.vehicle==null || !this.vehicle.Exists() || this.seat==VehicleSeat.None || !this.IsUsableVehicle(this.vehicle)) {
this.DropVehicle(StringTable.bUf());
return;
}
float vehicleDistance=this.vehicle.Position.DistanceTo(this.suspect.Position);
if (vehicleDistance>120f) {
if (this.fixedVehicle!=null) {
this.Fail(string.Format(StringTable.bUG(),vehicleDistance));
return;
}
InteractV.Helpers.DebugUtils.Log(this.config,string.Format(StringTable.bUg(),this.Ped.Handle,this.vehicle.Handle,vehicleDistance));
// Unlike DropVehicle, this clears the interaction's vehicle whenever it matches, even if it is
// still usable.
if (this.interaction!=null && this.interaction.TransportVehicle!=null && this.interaction.TransportVehicle.Handle==this.vehicle.Handle) {
this.interaction.TransportVehicle=null;
}
this.DismissVehicle(this.vehicle);
this.vehicle=null;
this.seat=VehicleSeat.None;
this.nextVehicleSearchTime=0;
this.nextDriverCallTime=0;
this.skippedVehicleHandle=0;
this.skipVehicleUntil=0;
this.step=EscortStep.Transport;
this.stepStartTime=Game.GameTime;
this.KeepEscortPose();
this.Status=StringTable.bty();
return;
}
if (vehicleDistance>60f) {
if (Game.GameTime>=this.nextDriverCallTime && this.vehicle.Driver!=null && this.vehicle.Driver.Exists()) {
this.nextDriverCallTime=Game.GameTime+8000;
this.vehicle.Driver.Task.ClearAll();
global::Support.RoadPositioning.ApplyPedStability(this.vehicle.Driver);
Function.Call((Hash)0xE2A2AA2F659D77A7,this.vehicle.Driver.Handle,this.vehicle.Handle,this.suspect.Position.X,this.suspect.Position.Y,this.suspect.Position.Z,15f,0,this.vehicle.Model.Hash,786603,5f,true);
InteractV.Helpers.DebugUtils.Log(this.config,string.Format(StringTable.bUH(),this.Ped.Handle,this.vehicle.Handle,vehicleDistance));
}
this.KeepEscortPose();
this.Status=StringTable.bUh();
if (Game.GameTime>=this.nextFarLogTime) {
this.nextFarLogTime=Game.GameTime+5000;
InteractV.Helpers.DebugUtils.Log(this.config,string.Format(StringTable.bUI(),this.Ped.Handle,this.vehicle.Handle,vehicleDistance,60f,this.vehicle.Speed));
}
return;
}
Vector3 doorSpot=this.GetCopDoorSpot();
float doorDistance=this.Ped.Position.DistanceTo(doorSpot);
if (doorDistance<=1.5f) {
this.Ped.Task.ClearAll();
this.step=EscortStep.SeatSuspect;
this.stepStartTime=Game.GameTime;
this.Status=StringTable.bUi();
}
else {
this.TrackWalkProgress(doorDistance);
if (Game.GameTime-this.walkProgressTime>=6000 && this.HandleWalkStall()) {
return;
}
// Refreshes the door position and path every 2000 ms, because the vehicle may still be moving.
if (Game.GameTime>=this.nextRepathTime) {
this.nextRepathTime=Game.GameTime+2000;
this.UpdateDoorPosition(this.vehicle);
this.WalkToDoor();
}
this.KeepEscortPose();
this.Status=string.Format(StringTable.bUJ(),doorDistance);
}
}
/// <summary>
/// Counts progress only for a gain of more than 0.25 m. Example: best 5.0, then 4.8 is not
/// progress, 4.7 is.
/// </summary>
private void TrackWalkProgress(float distance) {
if (this.bestWalkDistance==float.MaxValue || distance<this.bestWalkDistance - 0.25f) {
this.bestWalkDistance=distance;
this.walkProgressTime=Game.GameTime;
}
}
private void ResetWalkProgress() {
this.bestWalkDistance=float.MaxValue;
this.walkProgressTime=Game.GameTime;
}
/// <summary>
/// Resets the per-vehicle fallbacks and progress so a new walk starts with its full stall budget.
/// </summary>
private void BeginWalkToVehicle(Vehicle target) {
this.vehicle=target;
this.triedOtherSide=false;
this.triedSafeCoord=false;
this.walkStallCount=0;
this.suspectWalkingAlone=false;
this.ResetWalkProgress();
this.step=EscortStep.WalkToVehicle;
this.stepStartTime=Game.GameTime;
}
/// <summary>
/// The cop walks to the spot 2.5 m behind the door, not to the door itself.
/// </summary>
private void WalkToDoor() {
Vector3 doorSpot=this.GetCopDoorSpot();
Function.Call((Hash)0x15D3A79D4E44B913,this.Ped.Handle,doorSpot.X,doorSpot.Y,doorSpot.Z,1.1f,-1,0.5f,5,0f);
}
/// <summary>
/// Fallback that detaches the suspect and walks it alone to the cop door spot, then moves to
/// EnterVehicle. That step returns to Realign when the suspect arrives or after ChatterIntervalMs.
/// </summary>
private void SendSuspectToVehicle() {
this.DetachSuspect();
this.suspect.Task.ClearAll();
Vector3 doorSpot=this.GetCopDoorSpot();
Function.Call((Hash)0x15D3A79D4E44B913,this.suspect.Handle,doorSpot.X,doorSpot.Y,doorSpot.Z,1f,-1,0.5f,0,0f);
this.selfEnterStartTime=Game.GameTime;
this.suspectWalkingAlone=true;
this.step=EscortStep.EnterVehicle;
this.stepStartTime=Game.GameTime;
InteractV.Helpers.DebugUtils.Log(this.config,string.Format(StringTable.bUj(),this.Ped.Handle,this.suspect.Handle,this.vehicle.Handle,this.seat));
this.Status=StringTable.bUK();
}
/// <summary>
/// Watches the solo walk. If the suspect is in the vehicle it is seated; if it comes within 3 m or
/// times out, the escort starts over from Realign. Assist mode has no timeout.
/// </summary>
private void UpdateEnterVehicle() {
if (this.vehicle==null || !this.vehicle.Exists() || this.seat==VehicleSeat.None || !this.IsUsableVehicle(this.vehicle)) {
this.DropVehicle(StringTable.bUk());
return;
}
if (this.suspect.IsInVehicle(this.vehicle)) {
InteractV.Helpers.DebugUtils.Log(this.config,string.Format(StringTable.bUL(),this.Ped.Handle,this.suspect.Handle,this.vehicle.Handle,this.seat));
this.MarkSuspectSeated();
return;
}
bool timedOut=!this.assistMode && !(Game.GameTime-this.selfEnterStartTime<ChatterIntervalMs);
bool reached=this.suspect.Position.DistanceTo(this.vehicle.Position)<3f;
if (timedOut || reached) {
InteractV.Helpers.DebugUtils.Log(this.config,string.Format(StringTable.bUl(),this.Ped.Handle,timedOut,reached,this.suspect.Handle));
this.step=EscortStep.Realign;
this.stepStartTime=Game.GameTime;
this.ResetRealign();
return;
}
this.Status=string.Format(StringTable.bUM(),this.suspect.Position.DistanceTo(this.vehicle.Position));
}
/// <summary>
/// Escalates a walking stall: other door, then safe coordinate, then a stall count. The first
/// counted stall resets both tries and keeps walking. The second fails in assist mode, otherwise
/// swaps vehicles once or sends the suspect alone. Always returns true, so the caller skips
/// repathing that tick.
/// </summary>
private bool HandleWalkStall() {
if (!this.triedOtherSide && this.TryOtherSide()) {
this.triedOtherSide=true;
return true;
}
if (!this.triedSafeCoord && this.TrySafeDoorPosition()) {
this.triedSafeCoord=true;
return true;
}
this.walkStallCount++;
if (this.walkStallCount>1) {
if (this.assistMode) {
this.Fail(StringTable.bUm());
return true;
}
// Marks the stalled vehicle used and takes another one. If the same vehicle comes back, it is
// restored and the suspect is sent alone.
if (!this.vehicleSwapTried && this.vehicle!=null && this.vehicle.Exists()) {
this.vehicleSwapTried=true;
Vehicle previous=this.vehicle;
global::App.PhoneSettings.VehicleSelector.MarkVehicleUsed(previous,this.config);
if (this.interaction!=null && this.interaction.TransportVehicle==previous) {
this.interaction.TransportVehicle=null;
}
this.vehicle=null;
this.TryReserveAnyVehicle();
if (this.vehicle!=null && this.vehicle.Exists() && this.vehicle.Handle!=previous.Handle) {
this.walkStallCount=0;
this.triedOtherSide=false;
this.triedSafeCoord=false;
this.ResetWalkProgress();
this.WalkToDoor();
InteractV.Helpers.DebugUtils.Log(this.config,string.Format(StringTable.bUN(),this.Ped.Handle,previous.Handle)+string.Format(StringTable.bUn(),this.vehicle.Handle,this.seat));
return true;
}
this.vehicle=previous;
InteractV.Helpers.DebugUtils.Log(this.config,string.Format(StringTable.bUO(),this.Ped.Handle)+string.Format(StringTable.bUo(),previous.Handle));
}
InteractV.Helpers.DebugUtils.Log(this.config,string.Format(StringTable.bUP(),this.Ped.Handle,this.walkStallCount));
this.SendSuspectToVehicle();
return true;
}
this.triedOtherSide=false;
this.triedSafeCoord=false;
this.ResetWalkProgress();
if (Game.GameTime>=this.nextStallLogTime) {
this.nextStallLogTime=Game.GameTime+5000;
InteractV.Helpers.DebugUtils.Log(this.config,string.Format(StringTable.bUp(),this.Ped.Handle,this.doorIndex,this.doorPosition));
}
return true;
}
/// <summary>
/// Swaps between rear doors 2 and 3 when the other seat is free, the other door passes the validity
/// native, and the registry accepts the reassignment. Door 5 has no other side.
/// </summary>
private bool TryOtherSide() {
if (this.vehicle==null||!this.vehicle.Exists()||this.doorIndex==5) {
return false;
}
int previousDoor=this.doorIndex;
VehicleSeat otherSeat=this.seat==VehicleSeat.LeftRear ? VehicleSeat.RightRear : VehicleSeat.LeftRear;
int otherDoor=this.doorIndex==2 ? 3 : 2;
bool seatFree=Function.Call<bool>((Hash)0x22AC59A870E6A669,this.vehicle.Handle,(int)otherSeat);
bool doorValid=Function.Call<bool>(DoorValidHash,this.vehicle.Handle,otherDoor);
if (!seatFree || !doorValid) {
InteractV.Helpers.DebugUtils.LogState(this.config,StringTable.bUQ()+(seatFree ? StringTable.aDx() : StringTable.agC())+(doorValid ? StringTable.aDx() : StringTable.agC()),string.Format(StringTable.bUq(),otherDoor)+(!seatFree ? StringTable.bUr() : StringTable.bUR())+string.Format(StringTable.bUS(),previousDoor));
return false;
}
if (!TransportSeatRegistry.Reassign(this.vehicle,this.suspect,otherSeat,this.config)) {
InteractV.Helpers.DebugUtils.LogState(this.config,StringTable.bUs(),string.Format(StringTable.bUT(),otherDoor)+StringTable.bUt());
return false;
}
this.seat=otherSeat;
this.doorIndex=otherDoor;
this.UpdateDoorPosition(this.vehicle);
this.LogDoorChoice(this.vehicle);
this.ResetWalkProgress();
this.WalkToDoor();
InteractV.Helpers.DebugUtils.Log(this.config,string.Format(StringTable.bUU(),this.Ped.Handle,previousDoor,this.doorIndex,this.seat,this.doorPosition));
return true;
}
/// <summary>
/// Moves the door target to the coordinate the native returns, when it succeeds. Results that are
/// NaN, beyond 20000 on any axis, zero, or under 0.5 m from the current spot are rejected.
/// </summary>
private bool TrySafeDoorPosition() {
if (this.vehicle==null || !this.vehicle.Exists() || (this.doorPosition==Vector3.Zero)) {
return false;
}
OutputArgument safeCoord=new OutputArgument();
if (!Function.Call<bool>((Hash)0xB61C8E878A4199CA,this.doorPosition.X,this.doorPosition.Y,this.doorPosition.Z,true,safeCoord,0)) {
return false;
}
Vector3 safe=safeCoord.GetResult<Vector3>();
if (float.IsNaN(safe.X)||float.IsNaN(safe.Y)||float.IsNaN(safe.Z)||System.Math.Abs(safe.X)>20000f||System.Math.Abs(safe.Y)>20000f||System.Math.Abs(safe.Z)>20000f) {
return false;
}
float shift=safe.DistanceTo(this.doorPosition);
if ((safe==Vector3.Zero)||(shift<0.5f)) {
return false;
}
this.doorPosition=safe;
this.ResetWalkProgress();
this.WalkToDoor();
InteractV.Helpers.DebugUtils.Log(this.config,string.Format(StringTable.bUu(),this.Ped.Handle,this.doorIndex,safe,shift));
return true;
}
/// <summary>
/// At the door, the first tick records which doors were open, detaches the suspect into the cuffed
/// idle and drops the cop hold clip. After 1300 ms (skipped in assist mode) it switches to an
/// already open door if there is one, and requests the door open once. An open door starts
/// SeatCheck.
/// </summary>
private void UpdateSeatSuspect() {
TransportSeatRegistry.NotifyProgress(this.suspect);
if (this.vehicle==null || !this.vehicle.Exists() || this.seat==VehicleSeat.None || !this.IsUsableVehicle(this.vehicle)) {
this.DropVehicle(StringTable.bUV());
return;
}
if (!this.doorStepStarted) {
this.doorStepStarted=true;
this.doorStepStartTime=Game.GameTime;
this.RecordOpenDoors();
this.DetachSuspect();
if (!this.assistMode) {
Function.Call((Hash)0xEA47FE3719165B94,this.suspect.Handle,CuffedDict,CuffedIdleClip,4f,-4f,-1,49,0f,false,false,false);
}
Function.Call((Hash)0x97FF36A1D40EA00A,this.Ped.Handle,this.CopHoldDict,CopHoldClip,-4f);
}
if (!this.assistMode && Game.GameTime-this.doorStepStartTime<1300) {
this.Status=StringTable.bUv();
return;
}
this.TrySwitchToOpenDoor();
this.CloseExtraDoors();
bool doorOpen;
float ratio;
bool fullyOpen;
doorOpen=this.IsDoorOpen(out ratio,out fullyOpen);
this.LogDiagnostic(StringTable.bUW(),string.Format(StringTable.bUw(),this.doorIndex,this.DescribeDoor(this.doorIndex),this.OtherDoorIndex(),this.DescribeDoor(this.OtherDoorIndex()))+string.Format(StringTable.bUX(),this.seat,(int)this.seat,DescribeDistance(this.Ped.Position.DistanceTo(this.doorPosition)))+string.Format(StringTable.bUx(),this.doorOpenRequested,Function.Call<bool>((Hash)0xB0760331C7AA4155,this.Ped.Handle,160))+string.Format(StringTable.bUY(),this.vehicle.Handle));
// Handles the cop having entered the vehicle while opening the door; Process allows this only in
// this step.
if (this.Ped.IsInVehicle(this.vehicle)) {
if (!Function.Call<bool>((Hash)0xB0760331C7AA4155,this.Ped.Handle,162)) {
Function.Call((Hash)0xD3DBCE61A490BE02,this.Ped.Handle,this.vehicle.Handle,0);
InteractV.Helpers.DebugUtils.Log(this.config,string.Format(StringTable.bUy(),this.Ped.Handle,this.doorIndex));
}
this.Status=StringTable.bUZ();
return;
}
if (doorOpen) {
this.Ped.Task.ClearAll();
this.BeginSeatCheck(ratio,fullyOpen);
return;
}
if (!this.doorOpenRequested) {
this.doorOpenRequested=true;
Function.Call((Hash)0x965791A9A488A062,this.Ped.Handle,this.vehicle.Handle,9000,(int)this.seat,1.5f);
InteractV.Helpers.DebugUtils.Log(this.config,string.Format(StringTable.bUz(),this.Ped.Handle,this.doorIndex,this.seat,(int)this.seat,this.vehicle.Handle));
}
this.Status=StringTable.buA();
}
/// <summary>
/// If the chosen door is shut but the other rear door is at least 0.6 open and the registry allows
/// it, takes the other seat instead.
/// </summary>
private void TrySwitchToOpenDoor() {
if (this.vehicle==null || !this.vehicle.Exists() || this.doorIndex==5) {
return;
}
int previousDoor;
VehicleSeat otherSeat;
int otherDoor;
float ratio;
bool fullyOpen;
if (this.IsDoorOpen(out ratio,out fullyOpen)) {
return;
}
otherDoor=this.doorIndex==2 ? 3 : 2;
if (Function.Call<float>((Hash)0xFE3F9C29F7B32BD5,this.vehicle.Handle,otherDoor)<0.6f) {
return;
}
otherSeat=otherDoor==2 ? VehicleSeat.LeftRear : VehicleSeat.RightRear;
if (!TransportSeatRegistry.Reassign(this.vehicle,this.suspect,otherSeat,this.config)) {
return;
}
previousDoor=this.doorIndex;
this.seat=otherSeat;
this.doorIndex=otherDoor;
this.UpdateDoorPosition(this.vehicle);
this.LogDoorChoice(this.vehicle);
InteractV.Helpers.DebugUtils.Log(this.config,string.Format(StringTable.bua(),this.Ped.Handle,previousDoor,otherDoor,this.seat));
}
/// <summary>
/// Restarts the cuffed idle with its throttle reset, and marks the suspect detached so SeatCheck
/// must realign and re-attach.
/// </summary>
private void BeginSeatCheck(float ratio,bool fullyOpen) {
this.EnsureCuffedAnim();
this.suspect.Task.ClearAll();
this.cuffAnimReapplied=false;
this.nextCuffAnimTime=0;
this.EnsureCuffedAnim();
this.attached=false;
this.nextAttachTime=0;
this.ResetRealign();
this.step=EscortStep.SeatCheck;
this.stepStartTime=Game.GameTime;
InteractV.Helpers.DebugUtils.Log(this.config,string.Format(StringTable.buB(),this.Ped.Handle,this.doorIndex,ratio,fullyOpen,this.suspect.Handle));
this.Status=StringTable.bub();
}
/// <summary>
/// Re-attaches the suspect at the open door. The step advances only once the attach check and the
/// cop hold clip report active, plus the cuffed idle unless in assist mode.
/// </summary>
private void UpdateSeatCheck() {
TransportSeatRegistry.NotifyProgress(this.suspect);
if (this.vehicle==null || !this.vehicle.Exists() || this.seat==VehicleSeat.None || !this.IsUsableVehicle(this.vehicle)) {
this.DropVehicle(StringTable.buC());
return;
}
// Once attached, realignment is skipped, so a later failed check does not move the cop again.
if (!this.attached && !this.RealignBehindSuspect(StringTable.buc())) {
return;
}
this.KeepEscortPose();
bool isAttached=Function.Call<bool>((Hash)0xEFBE71898A993728,this.suspect.Handle,this.Ped.Handle);
bool copAnim=Function.Call<bool>((Hash)0x1F0B79228E461EC9,this.Ped.Handle,this.CopHoldDict,CopHoldClip,3);
bool suspectAnim=Function.Call<bool>((Hash)0x1F0B79228E461EC9,this.suspect.Handle,CuffedDict,CuffedIdleClip,3);
if (!(this.assistMode ? (isAttached&&copAnim) : (isAttached&&copAnim&&suspectAnim))) {
this.LogDiagnostic(StringTable.buD(),string.Format(StringTable.bud(),isAttached,copAnim,suspectAnim)+string.Format(StringTable.buE(),DescribeDistance(this.GetAlignDistance()),this.doorIndex,this.DescribeDoor(this.doorIndex)));
this.Status=StringTable.bub();
return;
}
this.nextRepathTime=0;
this.step=EscortStep.Seated;
this.stepStartTime=Game.GameTime;
InteractV.Helpers.DebugUtils.Log(this.config,string.Format(StringTable.bue(),this.Ped.Handle,this.suspect.Handle,isAttached,this.doorIndex));
this.Status=StringTable.buF();
}
/// <summary>
/// Keeps the door open, with up to three requests 1500 ms apart. It steers the cop so the suspect
/// lands on the suspect door spot. Once the vehicle reports stopped and the suspect is within 0.45
/// m, it detaches and steps back.
/// </summary>
private void UpdateSeated() {
TransportSeatRegistry.NotifyProgress(this.suspect);
if (this.vehicle==null || !this.vehicle.Exists() || this.seat==VehicleSeat.None || !this.IsUsableVehicle(this.vehicle)) {
this.DropVehicle(StringTable.buf());
return;
}
this.UpdateDoorPosition();
bool stopped=Function.Call<bool>((Hash)0x5721B434AD84D57A,this.vehicle.Handle);
if (this.steppingBack) {
this.UpdateStepBack();
return;
}
float ratio;
bool fullyOpen;
if (!this.IsDoorOpen(out ratio,out fullyOpen)) {
if (Game.GameTime>=this.nextDoorTime) {
this.doorRetries++;
// Example: retries 1 to 3 re-request the door; the fourth due time exceeds 3 and falls back to the
// solo walk or Fail.
if (this.doorRetries>3) {
if (this.assistMode) {
this.Fail(StringTable.buG());
return;
}
InteractV.Helpers.DebugUtils.Log(this.config,string.Format(StringTable.bug(),this.Ped.Handle,this.doorIndex,this.doorRetries));
this.doorRetries=0;
this.doorStepStarted=false;
this.doorOpenRequested=false;
this.SendSuspectToVehicle();
return;
}
this.nextDoorTime=Game.GameTime+1500;
Function.Call((Hash)0x965791A9A488A062,this.Ped.Handle,this.vehicle.Handle,9000,(int)this.seat,1.5f);
InteractV.Helpers.DebugUtils.Log(this.config,string.Format(StringTable.buH(),this.Ped.Handle,this.doorIndex,this.doorRetries,3));
}
this.Status=StringTable.buh();
return;
}
this.doorRetries=0;
this.KeepEscortPose();
float suspectDistance=this.suspect.Position.DistanceTo(this.GetSuspectDoorSpot());
if (stopped && suspectDistance<=0.45f) {
this.Ped.Task.ClearAll();
this.DetachSuspect();
this.suspect.Task.ClearAll();
if (!this.assistMode) {
Function.Call((Hash)0xEA47FE3719165B94,this.suspect.Handle,CuffedDict,CuffedIdleClip,4f,-4f,-1,49,0f,false,false,false);
}
Vector3 back= -this.vehicle.ForwardVector;
back.Z=0f;
if (back.Length()>0.01f) {
back.Normalize();
}
// The step-back target is 0.3 m farther toward the rear than the suspect spot, so the cop leaves
// room for the suspect to enter.
this.stepBackTarget=this.GetSuspectDoorSpot()+back*0.3f;
this.steppingBack=true;
this.stepBackStartTime=Game.GameTime;
this.nextRepathTime=0;
InteractV.Helpers.DebugUtils.Log(this.config,string.Format(StringTable.buI(),this.Ped.Handle,this.suspect.Handle,this.doorIndex,suspectDistance,this.stepBackTarget));
this.Status=StringTable.bui();
return;
}
this.LookAtSuspect();
this.UpdateChatter();
this.MoveCopToSeatTarget();
this.LogDiagnostic(StringTable.buJ(),string.Format(StringTable.buj(),stopped,DescribeDistance(suspectDistance))+StringTable.buK()+DescribeDistance(this.Ped.Position.DistanceTo(this.GetCopSeatTarget(out ratio)))+StringTable.buk()+string.Format(StringTable.buL(),this.doorIndex,this.DescribeDoor(this.doorIndex)));
this.Status=(!stopped ? StringTable.buM() : string.Format(StringTable.bul(),suspectDistance));
}
/// <summary>
/// Walks the cop to the step-back target, then starts ReleaseSuspect within 0.45 m or after 2500 ms
/// (no timeout in assist mode). A lost vehicle also moves on to ReleaseSuspect, which drops it.
/// </summary>
private void UpdateStepBack() {
if (this.vehicle==null || !this.vehicle.Exists() || this.seat==VehicleSeat.None || !this.IsUsableVehicle(this.vehicle)) {
InteractV.Helpers.DebugUtils.Log(this.config,string.Format(StringTable.bum(),this.Ped.Handle));
this.step=EscortStep.ReleaseSuspect;
this.stepStartTime=Game.GameTime;
return;
}
float distance=this.Ped.Position.DistanceTo(this.stepBackTarget);
bool timedOut=!this.assistMode && !(Game.GameTime-this.stepBackStartTime<2500);
if ((distance <= 0.45f) | timedOut) {
this.step=EscortStep.ReleaseSuspect;
this.stepStartTime=Game.GameTime;
InteractV.Helpers.DebugUtils.Log(this.config,string.Format(StringTable.buN(),this.Ped.Handle,distance));
this.Status=StringTable.bun();
return;
}
if (Game.GameTime>=this.nextRepathTime) {
this.nextRepathTime=Game.GameTime+2000;
Vector3 away=this.doorPosition-this.vehicle.Position;
away.Z=0f;
if (away.Length()<0.01f) {
away= -this.vehicle.ForwardVector;
}
away.Normalize();
// The heading comes from the vector pointing from the door toward the vehicle centre.
float heading=Function.Call<float>((Hash)0x2FFB6B224F4B2926,-away.X,-away.Y);
Function.Call((Hash)0xD76B57B44F1E6F8B,this.Ped.Handle,this.stepBackTarget.X,this.stepBackTarget.Y,this.stepBackTarget.Z,0.8f,-1,heading,0.03f);
}
this.Status=string.Format(StringTable.buO(),distance);
}
/// <summary>
/// Returns the door position moved 0.7 m opposite the vehicle's flattened forward. If there is no
/// vehicle, or the forward is vertical, the door position is returned unchanged.
/// </summary>
private Vector3 GetSuspectDoorSpot() {
Vector3 back=(this.vehicle!=null && this.vehicle.Exists() ? -this.vehicle.ForwardVector : Vector3.Zero);
back.Z=0f;
if (back.Length()<0.01f) {
return this.doorPosition;
}
back.Normalize();
return this.doorPosition+back*0.7f;
}
/// <summary>
/// Like GetSuspectDoorSpot but 2.5 m back. Example: vehicle facing +Y, door at (10,0,0) gives the
/// cop spot (10,-2.5,0) and the suspect spot (10,-0.7,0).
/// </summary>
private Vector3 GetCopDoorSpot() {
if (this.vehicle==null||!this.vehicle.Exists()||(this.doorPosition==Vector3.Zero)) {
return this.doorPosition;
}
Vector3 back= -this.vehicle.ForwardVector;
back.Z=0f;
if (back.Length()<0.01f) {
return this.doorPosition;
}
back.Normalize();
return this.doorPosition+back*2.5f;
}
/// <summary>
/// Works backward from where the suspect should stand: subtracts the suspect's current offset from
/// the cop, rotated by the heading that faces the vehicle. This keeps the attached pair's geometry
/// and puts the suspect on the suspect door spot.
/// </summary>
private Vector3 GetCopSeatTarget(out float heading) {
Vector3 away=this.doorPosition - this.vehicle.Position;
away.Z=0f;
if (away.Length()<0.01f) {
away= -this.vehicle.ForwardVector;
}
away.Normalize();
heading=Function.Call<float>((Hash)0x2FFB6B224F4B2926,-away.X,-away.Y);
Vector3 offset=this.GetSuspectOffset();
offset.Z=0f;
return this.GetSuspectDoorSpot() - RotateZ(offset,heading);
}
/// <summary>
/// The suspect's position run through the native with the cop's handle. Callers treat the result as
/// an offset in the cop's frame.
/// </summary>
private Vector3 GetSuspectOffset() {
return Function.Call<Vector3>((Hash)0x2274BC1C4885E333,this.Ped.Handle,this.suspect.Position.X,this.suspect.Position.Y,this.suspect.Position.Z);
}
/// <summary>
/// Standard rotation about Z by degrees. Example: (1,0,0) at 90 becomes about (0,1,0).
/// </summary>
private static Vector3 RotateZ(Vector3 value,float degrees) {
double radians=degrees*3.141592653589793 / 180;
float sin=(float)System.Math.Sin(radians);
float cos=(float)System.Math.Cos(radians);
return new Vector3(value.X*cos - value.Y*sin, value.X*sin + value.Y*cos,value.Z);
}
/// <summary>
/// Re-issues the move only when the target has shifted more than 0.25 m, or when 2500 ms pass
/// without a 0.05 m gain, so a moving target or a stuck cop gets a new task.
/// </summary>
private void MoveCopToSeatTarget() {
Vector3 target;
float heading;
target=this.GetCopSeatTarget(out heading);
float distance=this.Ped.Position.DistanceTo(target);
if (distance<this.bestSeatTargetDistance - 0.05f) {
this.bestSeatTargetDistance=distance;
this.seatTargetProgressTime=Game.GameTime;
}
bool moved=this.hasSeatTarget && target.DistanceTo(this.lastSeatTarget) > 0.25f;
bool stalled=Game.GameTime-this.seatTargetProgressTime>=2500;
if (this.hasSeatTarget && !moved && !stalled) {
return;
}
this.lastSeatTarget=target;
this.hasSeatTarget=true;
this.bestSeatTargetDistance=distance;
this.seatTargetProgressTime=Game.GameTime;
Function.Call((Hash)0xD76B57B44F1E6F8B,this.Ped.Handle,target.X,target.Y,target.Z,0.8f,-1,heading,0.03f);
}
/// <summary>
/// Tasks the suspect into the reserved seat, with one line of speech outside assist mode. While the
/// entry check reports active, it waits. After 1500 ms idle it retries, and after three requests it
/// drops the vehicle.
/// </summary>
private void UpdateReleaseSuspect() {
TransportSeatRegistry.NotifyProgress(this.suspect);
if (this.vehicle==null || !this.vehicle.Exists() || this.seat==VehicleSeat.None || !this.IsUsableVehicle(this.vehicle)) {
this.DropVehicle(StringTable.bUV());
return;
}
if (!this.enterRequested) {
this.enterRequested=true;
if (!this.assistMode && !this.enterSpeechPlayed) {
this.enterSpeechPlayed=true;
global::Support.PedSpeech.PlaySpeech(this.Ped,StringTable.bsm(),StringTable.kF());
InteractV.Helpers.DebugUtils.Log(this.config,string.Format(StringTable.buo(),this.Ped.Handle,this.suspect.Handle,this.vehicle.Handle));
}
this.RequestEnterVehicle();
return;
}
bool entering=Function.Call<bool>((Hash)0xB0760331C7AA4155,this.suspect.Handle,160);
if (this.suspect.IsInVehicle(this.vehicle)) {
this.MarkSuspectSeated();
return;
}
if (entering) {
this.lastEnterTime=Game.GameTime;
this.Status=StringTable.buP();
return;
}
if (Game.GameTime-this.lastEnterTime<1500) {
this.Status=StringTable.buP();
return;
}
// enterAttempts counts every request, including the first, so this allows three requests in total.
if (this.enterAttempts>=3) {
this.DropVehicle(StringTable.bup());
return;
}
this.RequestEnterVehicle();
InteractV.Helpers.DebugUtils.Log(this.config,string.Format(StringTable.buQ(),this.Ped.Handle,this.suspect.Handle,this.vehicle.Handle,this.enterAttempts,3));
}
/// <summary>
/// Unlocks the vehicle before each request so a locked door cannot block entry.
/// </summary>
private void RequestEnterVehicle() {
this.enterAttempts++;
this.lastEnterTime=Game.GameTime;
this.vehicle.LockStatus=VehicleLockStatus.Unlocked;
Function.Call((Hash)0xC20E50AA46D09CA8,this.suspect.Handle,this.vehicle.Handle,-1,(int)this.seat,1f,1,0);
if (this.enterAttempts==1) {
InteractV.Helpers.DebugUtils.Log(this.config,string.Format(StringTable.buq(),this.Ped.Handle,this.suspect.Handle,this.vehicle.Handle,this.seat));
}
}
/// <summary>
/// Sets seated state and registry status right away, but defers the seat correction to Transported
/// so it does not cut the entry animation short.
/// </summary>
private void MarkSuspectSeated() {
this.suspectSeated=true;
Function.Call((Hash)0x9F7794730795E019,this.suspect.Handle,3,false);
Function.Call((Hash)0x1913FE4CBF41C463,this.suspect.Handle,184,true);
Function.Call((Hash)0x1913FE4CBF41C463,this.suspect.Handle,429,true);
Function.Call((Hash)0x1913FE4CBF41C463,this.suspect.Handle,17,true);
Function.Call((Hash)0xF25DF915FA38C5F3,this.suspect.Handle,true);
this.suspect.CanBeDraggedOutOfVehicle=false;
TransportSeatRegistry.MarkSeated(this.suspect,this.config);
VehicleSeat actualSeat=this.suspect.SeatIndex;
this.pendingSeatFix=true;
this.step=EscortStep.Transported;
this.stepStartTime=Game.GameTime;
this.Status=StringTable.buR();
InteractV.Helpers.DebugUtils.Log(this.config,string.Format(StringTable.bur(),this.Ped.Handle,this.suspect.Handle,this.vehicle.Handle,actualSeat,this.seat,this.enterAttempts,this.doorIndex));
}
/// <summary>
/// Snapshots doors 0 to 3 as open when their ratio is above 0.05.
/// </summary>
private void RecordOpenDoors() {
for (int door=0;door<DoorCount;door++) {
this.doorsOpenBefore[door]=this.vehicle!=null && this.vehicle.Exists() && Function.Call<float>((Hash)0xFE3F9C29F7B32BD5,this.vehicle.Handle,door)>0.05f;
}
}
/// <summary>
/// Closes each door opened during this escort, except the chosen door and doors whose seat another
/// suspect claims. It logs only when the set of closed doors changes.
/// </summary>
private void CloseExtraDoors() {
if (this.vehicle==null||!this.vehicle.Exists()) {
return;
}
string closed=null;
for (int door=0;door<DoorCount;door++) {
if (door !=this.doorIndex && !this.doorsOpenBefore[door] && !this.IsDoorClaimedByOther(door) && Function.Call<float>((Hash)0xFE3F9C29F7B32BD5,this.vehicle.Handle,door)>0.05f) {
Function.Call((Hash)0x93D9BD300D7789E5,this.vehicle.Handle,door,false);
closed=closed==null ? door.ToString() : closed+StringTable.TextSlot153()+door.ToString();
}
}
if (closed==null) {
this.lastClosedDoors=null;
return;
}
if (closed==this.lastClosedDoors) {
return;
}
this.lastClosedDoors=closed;
InteractV.Helpers.DebugUtils.Log(this.config,string.Format(StringTable.buS(),this.Ped.Handle,closed,this.vehicle.Handle,this.doorIndex));
}
/// <summary>
/// A repeated message is suppressed for 5000 ms after its last log, while a different message logs
/// at once.
/// </summary>
private void LogDiagnostic(string key,string detail) {
string message=key+StringTable.Hr()+detail;
if (message==this.lastDiagnostic && Game.GameTime<this.nextDiagnosticTime) {
return;
}
this.lastDiagnostic=message;
this.nextDiagnosticTime=Game.GameTime+5000;
InteractV.Helpers.DebugUtils.Log(this.config,string.Format(StringTable.bus(),this.Ped.Handle,message));
}
/// <summary>
/// Uses the same 0.05 and 0.6 thresholds as RecordOpenDoors and IsDoorOpen.
/// </summary>
private string DescribeDoor(int door) {
if (this.vehicle==null||!this.vehicle.Exists()) {
return StringTable.hr();
}
float ratio=Function.Call<float>((Hash)0xFE3F9C29F7B32BD5,this.vehicle.Handle,door);
return ratio <= 0.05f ? StringTable.buU() : (ratio < 0.6f ? StringTable.but() : StringTable.buT());
}
private int OtherDoorIndex() {
return this.doorIndex==2 ? 3 : 2;
}
/// <summary>
/// Buckets a distance at 0.5, 1.5, 3 and 8 for diagnostic text.
/// </summary>
private static string DescribeDistance(float distance) {
return distance < 0.5f ? StringTable.buw() : (distance < 1.5f ? StringTable.buW() : (distance < 3f ? StringTable.buv() : (distance < 8f ? StringTable.buV() : StringTable.buu())));
}
/// <summary>
/// Only rear doors 2 and 3 map to seats, so other doors are never treated as claimed.
/// </summary>
private bool IsDoorClaimedByOther(int door) {
if (door !=2 && door !=3) {
return false;
}
VehicleSeat doorSeat=door==2 ? VehicleSeat.LeftRear : VehicleSeat.RightRear;
return TransportSeatRegistry.IsSeatClaimedByAnother(this.vehicle,doorSeat,this.suspect);
}
/// <summary>
/// Runs once after entry. It puts the suspect in the reserved seat if the seat holds anyone else,
/// and swaps to the seated cuff clip outside assist mode. It reapplies the same settings as
/// MarkSuspectSeated, starts the door close and sets the baseline for the door watch in
/// UpdateTransported.
/// </summary>
private void FinalizeSeat() {
this.pendingSeatFix=false;
Ped occupant=this.vehicle.GetPedOnSeat(this.seat);
if (occupant==null||!occupant.Exists()||occupant.Handle!=this.suspect.Handle) {
Function.Call((Hash)0xF75B0D629E1C063D,this.suspect.Handle,this.vehicle.Handle,(int)this.seat);
}
if (!this.assistMode) {
Function.Call((Hash)0x97FF36A1D40EA00A,this.suspect.Handle,CuffedDict,CuffedIdleClip,-4f);
Function.Call((Hash)0xDF1AF8B5D56542FA,this.suspect.Handle,true);
global::Support.HandcuffService.Restrain(this.suspect);
Function.Call((Hash)0xEA47FE3719165B94,this.suspect.Handle,CuffedDict,SeatedCuffClip,4f,-4f,-1,49,0f,false,false,false);
}
Function.Call((Hash)0x9F7794730795E019,this.suspect.Handle,3,false);
Function.Call((Hash)0x1913FE4CBF41C463,this.suspect.Handle,184,true);
Function.Call((Hash)0x1913FE4CBF41C463,this.suspect.Handle,429,true);
Function.Call((Hash)0x1913FE4CBF41C463,this.suspect.Handle,17,true);
Function.Call((Hash)0xF25DF915FA38C5F3,this.suspect.Handle,true);
this.suspect.BlockPermanentEvents=true;
Function.Call((Hash)0x9F8AA94D6D97DBF4,this.suspect.Handle,true);
this.suspect.CanBeDraggedOutOfVehicle=false;
Function.Call((Hash)0x93D9BD300D7789E5,this.vehicle.Handle,this.doorIndex,false);
this.nextDoorTime=Game.GameTime+1500;
this.lowestDoorRatio=Function.Call<float>((Hash)0xFE3F9C29F7B32BD5,this.vehicle.Handle,this.doorIndex);
this.doorRatioChangedTime=Game.GameTime;
InteractV.Helpers.DebugUtils.Log(this.config,string.Format(StringTable.buX(),this.Ped.Handle,this.suspect.Handle)+string.Format(StringTable.bux(),this.doorIndex,this.suspect.SeatIndex));
}
/// <summary>
/// Finishes the escort when the chosen door reads shut (ratio at most 0.05). Otherwise it repeats
/// the close every 1500 ms. If the ratio fails to drop by 0.02 for 2000 ms, it makes a final close
/// call with true and ends.
/// </summary>
private void UpdateTransported() {
if (this.pendingSeatFix) {
if (this.suspect==null||!this.suspect.Exists()) {
this.IsDone=true;
return;
}
if (Function.Call<bool>((Hash)0xB0760331C7AA4155,this.suspect.Handle,160)) {
this.Status=StringTable.buY();
return;
}
if (this.vehicle==null||!this.vehicle.Exists()) {
this.IsDone=true;
return;
}
this.FinalizeSeat();
}
if (this.vehicle==null||!this.vehicle.Exists()) {
InteractV.Helpers.DebugUtils.Log(this.config,string.Format(StringTable.buy(),this.Ped.Handle));
this.IsDone=true;
return;
}
float ratio=Function.Call<float>((Hash)0xFE3F9C29F7B32BD5,this.vehicle.Handle,this.doorIndex);
if (ratio<=0.05f) {
this.CloseExtraDoors();
this.Status=StringTable.buZ();
InteractV.Helpers.DebugUtils.Log(this.config,string.Format(StringTable.buz(),this.Ped.Handle,this.doorIndex,ratio));
this.LogAssistSeated();
this.IsDone=true;
return;
}
if (Game.GameTime>=this.nextDoorTime) {
this.nextDoorTime=Game.GameTime+1500;
Function.Call((Hash)0x93D9BD300D7789E5,this.vehicle.Handle,this.doorIndex,false);
}
// Example: lowest 0.80, then 0.79 is not progress, 0.77 is.
if (ratio<this.lowestDoorRatio - 0.02f) {
this.lowestDoorRatio=ratio;
this.doorRatioChangedTime=Game.GameTime;
}
if (Game.GameTime-this.doorRatioChangedTime>=2000) {
Function.Call((Hash)0x93D9BD300D7789E5,this.vehicle.Handle,this.doorIndex,true);
this.CloseExtraDoors();
InteractV.Helpers.DebugUtils.Log(this.config,string.Format(StringTable.bVA(),this.Ped.Handle,this.doorIndex,ratio));
this.Status=StringTable.bVa();
this.LogAssistSeated();
this.IsDone=true;
return;
}
this.Status=string.Format(StringTable.bVB(),ratio);
}
/// <summary>
/// Called each tick while escorting. It restores both hold animations, re-attaches when due, then
/// syncs IK and the walk clip.
/// </summary>
private void KeepEscortPose() {
this.EnsureCopAnim();
this.EnsureCuffedAnim();
if (this.assistMode) {
this.ApplyAssistWalk();
}
this.AttachSuspect(false);
this.UpdateIkAndWalk();
}
/// <summary>
/// Assist mode only. Applies the extra set requested in OnEnter to the suspect, once the set has
/// loaded.
/// </summary>
private void ApplyAssistWalk() {
if (this.suspect==null||!this.suspect.Exists()) {
return;
}
if (!Function.Call<bool>((Hash)0xC4EA073D86FB29B0,StringTable.aLb())) {
return;
}
Function.Call((Hash)0xAF8A94EDE7712BEF,this.suspect.Handle,StringTable.aLb(),0.35f);
}
/// <summary>
/// Copies the cop's heading to the suspect, updates the arm IK, and plays the walk clip while the
/// cop is moving. A cop below 0.06 speed still counts as moving for 400 ms, so brief pauses do not
/// flicker the clip.
/// </summary>
private void UpdateIkAndWalk() {
this.suspect.Heading=this.Ped.Heading;
Vector3 ikOffset=this.Ped.Gender==Gender.Female ? IkOffsetFemale : IkOffsetMale;
Function.Call((Hash)0xC32779C16FCEECD9,this.Ped.Handle,IkIndex,this.suspect.Handle,IkBone,ikOffset.X,ikOffset.Y,ikOffset.Z,IkFlags,IkBlendIn,IkBlendOut);
bool moving=this.Ped.Velocity.Length()>0.2f || Function.Call<float>((Hash)0x8517D4A6CA8513ED,this.Ped.Handle)>0.1f;
if (moving) {
this.stillSince=0;
}
else if (this.Ped.Velocity.Length()>0.06f) {
moving=true;
this.stillSince=0;
}
else {
if (this.stillSince==0) {
this.stillSince=Game.GameTime;
}
moving=Game.GameTime-this.stillSince<400;
}
this.SetSuspectWalking(moving);
}
/// <summary>
/// Starts the walk clip only once its dictionary has loaded. Outside assist mode it also re-layers
/// the cuffed idle, and it stops the walk clip when the cop is not moving.
/// </summary>
private void SetSuspectWalking(bool walking) {
if (this.suspect==null||!this.suspect.Exists()) {
return;
}
bool playing=Function.Call<bool>((Hash)0x1F0B79228E461EC9,this.suspect.Handle,WalkDict,WalkClip,3);
if (walking) {
if (playing) {
return;
}
if (!Function.Call<bool>((Hash)0xD031A9162D01088C,WalkDict)) {
Function.Call((Hash)0xD3BD40951412FEF6,WalkDict);
return;
}
Function.Call((Hash)0xEA47FE3719165B94,this.suspect.Handle,WalkDict,WalkClip,4f,-4f,-1,1,0f,false,false,false);
if (!this.assistMode) {
Function.Call((Hash)0xEA47FE3719165B94,this.suspect.Handle,CuffedDict,CuffedIdleClip,4f,-4f,-1,49,0f,false,false,false);
}
}
else if (playing) {
Function.Call((Hash)0x97FF36A1D40EA00A,this.suspect.Handle,WalkDict,WalkClip,-4f);
}
}
/// <summary>
/// Restarts the cuffed idle on the suspect at most every CuffAnimIntervalMs. This is skipped in
/// assist mode, during release and transport, when the native check on the suspect returns true, in
/// a vehicle, or while the clip is already playing.
/// </summary>
private void EnsureCuffedAnim() {
if (this.suspect==null||!this.suspect.Exists()) {
return;
}
if (this.assistMode) {
return;
}
if (this.step==EscortStep.ReleaseSuspect || this.step==EscortStep.Transported) {
return;
}
if (Function.Call<bool>((Hash)0xBB062B2B5722478E,this.suspect.Handle)) {
return;
}
if (this.suspect.IsInVehicle()) {
return;
}
if (Function.Call<bool>((Hash)0x1F0B79228E461EC9,this.suspect.Handle,CuffedDict,CuffedIdleClip,3)) {
return;
}
if (Game.GameTime<this.nextCuffAnimTime) {
return;
}
this.nextCuffAnimTime=Game.GameTime+CuffAnimIntervalMs;
// The first application is silent; every later one is logged because it means something stopped
// the clip.
if (this.cuffAnimReapplied) {
InteractV.Helpers.DebugUtils.LogState(this.config,string.Format(StringTable.bVb(),this.suspect.Handle),string.Format(StringTable.bVC(),this.suspect.Handle,this.step));
}
this.cuffAnimReapplied=true;
Function.Call((Hash)0xEA47FE3719165B94,this.suspect.Handle,CuffedDict,CuffedIdleClip,4f,-4f,-1,49,0f,false,false,false);
}
private void EnsureCopAnim() {
if (this.Ped==null||!this.Ped.Exists()) {
return;
}
if (!Function.Call<bool>((Hash)0xD031A9162D01088C,this.CopHoldDict)) {
return;
}
if (Function.Call<bool>((Hash)0x1F0B79228E461EC9,this.Ped.Handle,this.CopHoldDict,CopHoldClip,3)) {
return;
}
Function.Call((Hash)0xEA47FE3719165B94,this.Ped.Handle,this.CopHoldDict,CopHoldClip,4f,-4f,-1,49,0f,false,false,false);
}
/// <summary>
/// Attaches the suspect to the cop, passing the ground height difference. Without force, it
/// re-attaches at most every 250 ms, and sooner only when that height changes by more than 0.1.
/// Every attach also registers the suspect with PedRegistry.
/// </summary>
private void AttachSuspect(bool force) {
if (this.suspect==null||!this.suspect.Exists()) {
return;
}
float height=this.GetGroundHeightDifference();
if (!force&&this.attached&&Game.GameTime<this.nextAttachTime&&System.Math.Abs(height-this.attachHeight)<=0.1f) {
return;
}
this.nextAttachTime=Game.GameTime+250;
this.attachHeight=height;
Function.Call((Hash)0xC3675780C92F90F9,this.suspect.Handle,this.Ped.Handle,-1,-1,0.6f,height,-0.5f,0f,0f,0f,0f,0f,0f,-1f,false,false,false,false,2);
this.attached=true;
global::Support.PedRegistry.Register(this.suspect);
}
/// <summary>
/// Always unregisters the suspect, but only undoes the attach when this state attached it.
/// </summary>
private void DetachSuspect() {
global::Support.PedRegistry.Unregister(this.suspect);
if (!this.attached) {
return;
}
if (this.suspect!=null && this.suspect.Exists()) {
Function.Call((Hash)0x961AC54BF0613F5D,this.suspect.Handle,false,true);
Function.Call((Hash)0x97FF36A1D40EA00A,this.suspect.Handle,WalkDict,WalkClip,-4f);
Function.Call((Hash)0x01A898D26E2333DD,this.suspect.Handle,0f);
Function.Call((Hash)0x433083750C5E064A,this.suspect.Handle,3f);
if (this.assistMode) {
Function.Call((Hash)0xAA74EC0CB0AAEA2C,this.suspect.Handle,0.25f);
}
}
this.attached=false;
}
/// <summary>
/// Suspect ground minus cop ground. It is zero when either ground lookup fails.
/// </summary>
private float GetGroundHeightDifference() {
float copGround,suspectGround;
return World.GetGroundHeight(this.Ped.Position,out copGround) && World.GetGroundHeight(this.suspect.Position,out suspectGround) ? suspectGround - copGround : 0f;
}
private bool IsSuspectDown() {
return this.suspect!=null && this.suspect.Exists() && (this.suspect.IsProne || this.suspect.IsRagdoll);
}
/// <summary>
/// Distance from the suspect to the point at AlignOffset in the cop's frame, compared at the
/// suspect's height.
/// </summary>
private float GetAlignDistance() {
Vector3 spot=this.Ped.GetOffsetPosition(AlignOffset);
spot.Z=this.suspect.Position.Z;
return spot.DistanceTo(this.suspect.Position);
}
private bool IsAligned() {
if (this.Ped==null||!this.Ped.Exists()||this.suspect==null||!this.suspect.Exists()) {
return false;
}
return this.GetAlignDistance()<=0.25f;
}
/// <summary>
/// The cop position that would put the suspect at AlignOffset when both face the suspect's heading.
/// </summary>
private Vector3 GetRealignTarget() {
Vector3 target=this.suspect.Position - RotateZ(AlignOffset,this.suspect.Heading);
target.Z=this.suspect.Position.Z;
return target;
}
/// <summary>
/// Reserves a seat and derives the door from it. Example: RightRear gives door 3, and a seat other
/// than the two rear seats gives door 5. Returns false when the registry returns None.
/// </summary>
private bool TryReserveSeat(Vehicle target) {
if (target==null||!target.Exists()) {
return false;
}
this.seat=TransportSeatRegistry.Reserve(target,this.suspect,this.config);
this.doorIndex=this.seat==VehicleSeat.LeftRear ? 2 : (this.seat==VehicleSeat.RightRear ? 3 : 5);
this.UpdateDoorPosition(target);
this.LogDoorChoice(target);
return this.seat!=VehicleSeat.None;
}
/// <summary>
/// Logs each new door choice once, with which side of the vehicle the door position actually falls
/// on.
/// </summary>
private void LogDoorChoice(Vehicle target) {
if (target==null||!target.Exists()||this.doorPosition==Vector3.Zero) {
return;
}
if (this.loggedDoorIndex==this.doorIndex) {
return;
}
this.loggedDoorIndex=this.doorIndex;
Vector3 local=Function.Call<Vector3>((Hash)0x2274BC1C4885E333,target.Handle,this.doorPosition.X,this.doorPosition.Y,this.doorPosition.Z);
string actualSide=local.X < -0.2f ? StringTable.bVd() : (local.X > 0.2f ? StringTable.bVD() : StringTable.bVc());
string expectedSide=this.doorIndex==2 ? StringTable.bVd() : (this.doorIndex==3 ? StringTable.bVD() : StringTable.bVE());
InteractV.Helpers.DebugUtils.Log(this.config,string.Format(StringTable.bVe(),this.Ped.Handle,this.doorIndex,this.seat,actualSide)+string.Format(StringTable.bVF(),expectedSide,this.doorSource,local.X,local.Y));
}
/// <summary>
/// Door 5 uses a spot 1.8 m behind the vehicle. Other doors use the native entry point when it lies
/// on the expected side. The left side then tries door 1. The last fallback is 1.2 m to the side
/// and 0.5 m back.
/// </summary>
private void UpdateDoorPosition(Vehicle target=null) {
Vehicle source=target ?? this.vehicle;
if (source==null||!source.Exists()) {
this.doorPosition=Vector3.Zero;
this.doorSource=StringTable.TextSlot104();
return;
}
if (this.doorIndex==5) {
this.doorPosition=source.GetOffsetPosition(new Vector3(0f,-1.8f,0f));
this.doorSource=StringTable.aRK();
return;
}
bool leftSide=this.doorIndex==2;
Vector3 entry;
if (this.TryGetEntryPoint(source,this.doorIndex,leftSide,out entry)) {
this.doorPosition=entry;
this.doorSource=StringTable.ByU();
return;
}
if (leftSide && this.TryGetEntryPoint(source,1,leftSide,out entry)) {
this.doorPosition=entry;
this.doorSource=StringTable.bVf();
return;
}
this.doorPosition=source.GetOffsetPosition(new Vector3(leftSide ? -1.2f : 1.2f,-0.5f,0f));
this.doorSource=StringTable.bVG();
}
/// <summary>
/// Rejects a zero result, and any entry point within 0.2 m of the centre line or on the wrong side.
/// </summary>
private bool TryGetEntryPoint(Vehicle target,int door,bool leftSide,out Vector3 position) {
position=Function.Call<Vector3>(EntryPointPositionHash,target.Handle,door);
if (position == Vector3.Zero) {
return false;
}
Vector3 local=Function.Call<Vector3>((Hash)0x2274BC1C4885E333,target.Handle,position.X,position.Y,position.Z);
return leftSide ? (local.X < -0.2f) : (local.X > 0.2f);
}
/// <summary>
/// A door counts as open at a ratio of 0.6 or more, or when the full-open check passes; otherwise
/// ratio and fullyOpen are left at their defaults.
/// </summary>
private bool IsDoorOpen(out float ratio,out bool fullyOpen) {
ratio=0f;
fullyOpen=false;
if (this.vehicle==null||!this.vehicle.Exists()) {
return false;
}
ratio=Function.Call<float>((Hash)0xFE3F9C29F7B32BD5,this.vehicle.Handle,this.doorIndex);
fullyOpen=Function.Call<bool>((Hash)0x3E933CFF7B111C22,this.vehicle.Handle,this.doorIndex);
return fullyOpen || ratio>=0.6f;
}
/// <summary>
/// With a fixed vehicle, only that exact handle is usable. Otherwise the factory decides.
/// </summary>
private bool IsUsableVehicle(Vehicle target) {
if (target==null||!target.Exists()||target.IsDead) {
return false;
}
return this.fixedVehicle!=null ? (this.fixedVehicle.Exists() && target.Handle == this.fixedVehicle.Handle) : global::Support.ReactionStateFactory.IsTransportVehicleUsable(this.interaction,this.config,target);
}
/// <summary>
/// Outside assist mode this goes through Abort; assist mode logs the fixed vehicle instead. Both
/// detach the suspect and end the state.
/// </summary>
private void Fail(string reason) {
if (!this.assistMode) {
this.Abort(reason);
return;
}
InteractV.Helpers.DebugUtils.Log(this.config,string.Format(StringTable.bVg(),(this.Ped!=null ? this.Ped.Handle : 0),(this.suspect!=null ? this.suspect.Handle : 0))+string.Format(StringTable.bVH(),(this.fixedVehicle!=null && this.fixedVehicle.Exists() ? this.fixedVehicle.Handle : 0))+StringTable.bVh()+reason);
this.DetachSuspect();
this.IsDone=true;
}
private void LogAssistSeated() {
if (!this.assistMode) {
return;
}
InteractV.Helpers.DebugUtils.Log(this.config,string.Format(StringTable.bVg(),this.Ped.Handle,this.suspect.Handle)+string.Format(StringTable.bVI(),this.vehicle.Handle,this.suspect.SeatIndex));
}
private void Abort(string reason) {
InteractV.Helpers.DebugUtils.Log(this.config,string.Format(StringTable.bVi(),this.Ped.Handle,reason));
this.DetachSuspect();
this.IsDone=true;
}
/// <summary>
/// Leaves a seated suspect with blocked events and its in-vehicle settings. An unseated suspect
/// gets its cuff clips stopped and events unblocked. The cop's hold clip is always stopped.
/// </summary>
public override void OnExit() {
global::Animations.ArrestArea.StopArrestArea(this.config,StringTable.btJ());
this.DetachSuspect();
if (this.suspect!=null && this.suspect.Exists()) {
if (this.suspectSeated) {
this.suspect.BlockPermanentEvents=true;
Function.Call((Hash)0x9F8AA94D6D97DBF4,this.suspect.Handle,true);
Function.Call((Hash)0x1913FE4CBF41C463,this.suspect.Handle,184,true);
Function.Call((Hash)0x1913FE4CBF41C463,this.suspect.Handle,429,true);
Function.Call((Hash)0x1913FE4CBF41C463,this.suspect.Handle,17,true);
Function.Call((Hash)0xC1670E958EEE24E5,this.suspect.Handle,false);
}
else {
Function.Call((Hash)0x97FF36A1D40EA00A,this.suspect.Handle,CuffedDict,SeatedCuffClip,-4f);
Function.Call((Hash)0x97FF36A1D40EA00A,this.suspect.Handle,CuffedDict,CuffedIdleClip,-4f);
this.suspect.BlockPermanentEvents=false;
Function.Call((Hash)0x9F8AA94D6D97DBF4,this.suspect.Handle,false);
}
}
if (this.Ped!=null && this.Ped.Exists()) {
Function.Call((Hash)0x97FF36A1D40EA00A,this.Ped.Handle,this.CopHoldDict,CopHoldClip,-4f);
}
}
private static readonly Vector3 IkOffsetMale=new Vector3(0f,0.04f,0.1f);
private static readonly Vector3 IkOffsetFemale=new Vector3(0f,0.05f,0.08f);
private static readonly string CopHoldDictMale=StringTable.akZ();
private static readonly string CopHoldDictFemale=StringTable.akz();
private static readonly string CopHoldClip=StringTable.aLA();
private static readonly string CuffedDict=StringTable.qD();
private static readonly string CuffedIdleClip=StringTable.aLa();
private static readonly string SeatedCuffClip=StringTable.bVJ();
private static readonly string GetUpDict=StringTable.BeA();
private static readonly string GetUpClip=StringTable.Beb();
private static readonly string WalkDict=StringTable.aLB();
private static readonly string WalkClip=StringTable.@or();
/// <summary>
/// Escort offset of the suspect from the cop, used by the alignment distance, the realign target
/// and the PedAligner arguments.
/// </summary>
private static readonly Vector3 AlignOffset=new Vector3(0.6f,0.5f,0f);
private static readonly Hash EntryPointPositionHash=(Hash)0xC0572928C0ABFDA3;
private static readonly Hash DoorValidHash=(Hash)0x645F4B6E8499F632;
/// <summary>
/// Declaration order is not the run order: EnterVehicle is only reached through
/// SendSuspectToVehicle, and it leads back to Realign.
/// </summary>
private enum EscortStep{Approach,ApproachCheck,Realign,Transport,WalkToVehicle,EnterVehicle,SeatSuspect,SeatCheck,Seated,ReleaseSuspect,Transported}
}
}
