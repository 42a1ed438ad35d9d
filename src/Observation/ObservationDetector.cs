/*
 * Turns each polled ReadBatch into ObservationEvent records by comparing every IdMesa's
 * fingerprint, StatusMesa and cash total against a per-IdMesa reference. These references live in
 * a DetectorState that is loaded from a JSON file in the constructor and rewritten after every
 * batch that passes the clock check. Process forwards to ProcessBatch, which sends the very first
 * batch to a reference-only pass, the first batch after a reload to ProcessRestart, and
 * inconsistent batches to HandleInconsistent. Every other batch goes through a transition table,
 * with ClassifyNew handling newly confirmed accounts. AddEvent records a key for each emitted
 * event in SeenKeys in the same state, so an event already saved there is not emitted again.
 */
using System.Text.Json;
namespace ZenvaLix.Desktop.Observation;
public sealed class ObservationDetector
{
    /// <summary>
    /// Reference State values that later batches test: an AMBIGUO_LECTURA reference stays
    /// quarantined, and a CUENTA_DESAPARECIDA reference is not reported as missing again.
    /// </summary>
    private const string StateAmbiguous = "AMBIGUO_LECTURA";
    private const string StateMissing = "CUENTA_DESAPARECIDA";
    private readonly string? _statePath;
    private readonly int _idCaja,_unidad;
    private readonly double _startupSettleSeconds,_gapThresholdSeconds,_clockJumpThresholdSeconds,_maxObservationDelaySeconds;
    public const string StatePersistFailed = "ESTADO_NO_GUARDADO";
    /// <summary>
    /// Taken from the loaded state, so an instance that finds an initialized state file treats its
    /// first accepted batch as a restart.
    /// </summary>
    private readonly DetectorState _state; private bool _restartPending;
    /// <summary>
    /// Volatile, so a write from another thread is seen by the next batch; it only matters for
    /// Efectivo or Mixto events when _idCaja is positive.
    /// </summary>
    public volatile bool DeclarePulseEligibility;
    private readonly JsonSerializerOptions _json = new() { WriteIndented = true };
    public string? LastStatus { get; private set; }
    /// <summary>
    /// State is loaded here, before any batch. With the default settle of 0, the settle check is
    /// false for every batch at or after ReferenceAt.
    /// </summary>
    public ObservationDetector(string? statePath=null,int idCaja=0,int unidad=0,double startupSettleSeconds=0,double gapThresholdSeconds=30,double clockJumpThresholdSeconds=5,double maxObservationDelaySeconds=10)
    { _statePath=statePath;_idCaja=idCaja;_unidad=unidad;_startupSettleSeconds=startupSettleSeconds;_gapThresholdSeconds=gapThresholdSeconds;_clockJumpThresholdSeconds=clockJumpThresholdSeconds;_maxObservationDelaySeconds=maxObservationDelaySeconds;_state=LoadState();_restartPending=_state.Initialized;}
    public bool PersistenceFailed { get; private set; }
    /// <summary>
    /// After a failed save, LastStatus is overwritten and every event loses PulseEligible, but the
    /// events are still returned and their keys stay in the in-memory SeenKeys.
    /// </summary>
    public IReadOnlyList<ObservationEvent> Process(ReadBatch batch,string? mode=null)
    { var events=ProcessBatch(batch,mode); if(PersistenceFailed){LastStatus=StatePersistFailed; return events.Select(e=>e with{PulseEligible=false}).ToArray();} return events;}
    private IReadOnlyList<ObservationEvent> ProcessBatch(ReadBatch batch,string? mode)
    {
        LastStatus=null;
        // A read window that runs backwards or lasts longer than the clock-jump threshold is
        // dropped without touching or saving state. For example, a window from 10:00:00 to
        // 10:00:07 spans 7 s, which exceeds the default 5 s. A pending restart stays pending.
        if(batch.DbTimeEnd<batch.DbTimeStart || (batch.DbTimeEnd-batch.DbTimeStart).TotalSeconds>_clockJumpThresholdSeconds){LastStatus="RELOJ_INESPERADO";return [];}
        // The restart pass runs once per instance, before the initialization check.
        if(_restartPending){_restartPending=false;return ProcessRestart(batch,mode);}
        if(!_state.Initialized)
        { foreach(var m in batch.Snapshots) SaveReference(m,batch.DbTimeEnd,"REFERENCIA");
          // On the first batch every snapshot becomes a REFERENCIA with no event, so accounts
          // already confirmed never open. If the batch is inconsistent, HandleInconsistent then
          // overwrites the affected references with quarantine.
          _state.Initialized=true;_state.ReferenceAt=batch.DbTimeEnd;_state.LastPoll=batch.DbTimeEnd; var inconsistentEvents=batch.Consistent?Array.Empty<ObservationEvent>():HandleInconsistent(batch,mode).ToArray();Persist();if(inconsistentEvents.Length==0)LastStatus="REFERENCIA_INICIAL";return inconsistentEvents;}
        // An inconsistent batch does not advance LastPoll, so the next gap is measured from the
        // last consistent poll.
        if(!batch.Consistent){var events=HandleInconsistent(batch,mode);Persist();return events;}
        var now=batch.DbTimeEnd; var gapSeconds=_state.LastPoll is null?0:(now-_state.LastPoll.Value).TotalSeconds;
        if(gapSeconds<0){LastStatus="RELOJ_INESPERADO";return [];}
        // Example: with LastPoll at 10:00:00 and now at 10:00:45, gapSeconds is 45, which exceeds
        // the default 30 and sets gap.
        var gap=gapSeconds>_gapThresholdSeconds; var settle=_state.ReferenceAt is not null && (now-_state.ReferenceAt.Value).TotalSeconds<_startupSettleSeconds;
        var batchEvents=new List<ObservationEvent>();
        // If a batch repeats an IdMesa, only its first snapshot is used.
        var current=batch.Snapshots.GroupBy(m=>m.IdMesa).ToDictionary(g=>g.Key,g=>g.First());
        foreach(var mesa in current.Values)
        {
            // A quarantined IdMesa only ever yields AmbiguoLectura, and only when its fingerprint
            // changes. Because the dedupe key includes the fingerprint, the same change is
            // reported once.
            if(_state.References.TryGetValue(mesa.IdMesa,out var old) && old.State==StateAmbiguous)
            {
                // Cuarentena persistente: una cuenta ambigua nunca abre.
                if(Fingerprint(mesa)!=old.Fingerprint) AddEvent(batchEvents,BuildEvent(mesa,now,ObservationKind.AmbiguoLectura,"cuenta en cuarentena por lectura ambigua; cambio posterior",batch.Snapshots,mode));
                SaveReference(mesa,now,StateAmbiguous,old.FirstObservedAt);
                continue;
            }
            var fingerprint=Fingerprint(mesa);
            // This branch treats an account as newly confirmed when there is no reference, or when
            // the reference was 0 or 1 and not previously reopened or cancelled. A prior
            // REAPERTURA or CANCELACION falls through to the reconfirmation branch.
            if(mesa.StatusMesa==2 && (old is null || (old.Status is 0 or 1 && !WasPaidBefore(old))))
            {
                var (kind,detail)=ClassifyNew(mesa,gap,gapSeconds,settle);
                var evt=BuildEvent(mesa,now,kind,detail,batch.Snapshots,mode);
                // Only Efectivo and Mixto events can be marked pulse-eligible.
                var pulse=DeclarePulseEligibility && _idCaja>0 && kind is ObservationKind.Efectivo or ObservationKind.Mixto;
                AddEvent(batchEvents,pulse?evt with{PulseEligible=true}:evt);
                SaveReference(mesa,now,kind.ToString());
            }
            else if(mesa.StatusMesa==2 && old!.Status is 0 or 1 or 3 or 4 or 5)
            {
                // A return to 2 from 3, 4 or 5, or from 0 or 1 after a reopening or cancellation,
                // is reported as Reapertura rather than as a new charge.
                AddEvent(batchEvents,BuildEvent(mesa,now,ObservationKind.Reapertura,"cuenta reconfirmada después de estado no pagado",batch.Snapshots,mode));
                SaveReference(mesa,now,"RECONFIRMACION");
            }
            else if(mesa.StatusMesa==2 && fingerprint!=old!.Fingerprint)
            {
                // Example: with a stored CashNet of 100 and current cash rows of 100 and -20, the
                // sum is 80, which is below 100, so the kind is Devolucion. Any other payment
                // change on a confirmed account is Ambiguo.
                var kind=mesa.Payments.Where(p=>p.EsEfectivo).Sum(p=>p.Monto)<old.CashNet||mesa.Payments.Any(p=>p.EsEfectivo&&p.Monto<0)?ObservationKind.Devolucion:ObservationKind.Ambiguo;
                var detail=kind==ObservationKind.Devolucion?"cambio posterior con efecto negativo en efectivo":"cambio posterior de pagos; no es un cobro nuevo";
                AddEvent(batchEvents,BuildEvent(mesa,now,kind,detail,batch.Snapshots,mode)); SaveReference(mesa,now,kind.ToString());
            }
            else if(mesa.StatusMesa==2) SaveReference(mesa,now,old!.State,old.FirstObservedAt);
            else if(mesa.StatusMesa is 3 or 4 or 5 && old is not null && old.Status==2)
            { AddEvent(batchEvents,BuildEvent(mesa,now,ObservationKind.Cancelacion,$"cambio de estado a {mesa.StatusMesa}; no es un cobro",batch.Snapshots,mode)); SaveReference(mesa,now,"CANCELACION"); }
            else if(mesa.StatusMesa is 0 or 1 && old is not null && old.Status==2)
            { AddEvent(batchEvents,BuildEvent(mesa,now,ObservationKind.Reapertura,"reapertura de una cuenta confirmada; no es un cobro",batch.Snapshots,mode)); SaveReference(mesa,now,"REAPERTURA"); }
            else SaveReference(mesa,now,old?.State??"REFERENCIA",old?.FirstObservedAt??now);
        }
        // A confirmed reference absent from this batch is reported once. It is then marked
        // CUENTA_DESAPARECIDA but kept in References.
        foreach(var old in _state.References.Values.ToList()) if(!current.ContainsKey(old.IdMesa) && old.Status==2 && old.State!=StateMissing)
        {
            // The placeholder snapshot carries no payments, so the stored CashNet and Fingerprint
            // are passed in explicitly.
            AddEvent(batchEvents,BuildEvent(new(old.IdMesa,0,old.Status,0m,null,null,old.HoraPago,[]),now,ObservationKind.CuentaDesaparecida,"la cuenta confirmada desapareció de Mesas; causa desconocida",batch.Snapshots,mode,old.CashNet,old.Fingerprint));old.State=StateMissing;old.LastObservedAt=now;
        }
        _state.LastPoll=now;Persist();return batchEvents;
    }
    /// <summary>
    /// On the first batch after a reload, confirmed accounts that are new, or that were 0, 1, 3, 4
    /// or 5 before, are re-referenced as REFERENCIA_TRAS_REINICIO with no event, so no charge opens
    /// for them. Changes to accounts that were already 2 are still reported. There is no gap check
    /// or missing-account scan, and ReferenceAt is reset, which restarts the settle window.
    /// </summary>
    private List<ObservationEvent> ProcessRestart(ReadBatch batch,string? mode)
    {
        var now=batch.DbTimeEnd;
        // Unlike the normal inconsistent path, this one advances LastPoll and ReferenceAt.
        if(!batch.Consistent){var first=HandleInconsistent(batch,mode);_state.LastPoll=now;_state.ReferenceAt=now;Persist();return first;}
        var events=new List<ObservationEvent>();
        var current=batch.Snapshots.GroupBy(m=>m.IdMesa).ToDictionary(g=>g.Key,g=>g.First());
        foreach(var mesa in current.Values)
        {
            _state.References.TryGetValue(mesa.IdMesa,out var old);
            // Durante el reinicio, una cuarentena previa sigue siendo cuarentena.
            if(old is not null && old.State==StateAmbiguous)
            {
                if(Fingerprint(mesa)!=old.Fingerprint) AddEvent(events,BuildEvent(mesa,now,ObservationKind.AmbiguoLectura,"cuenta en cuarentena durante reinicio; revisar",batch.Snapshots,mode));
                SaveReference(mesa,now,StateAmbiguous,old.FirstObservedAt); continue;
            }
            var fingerprint=Fingerprint(mesa);
            if(mesa.StatusMesa==2 && (old is null || old.Status is 0 or 1 or 3 or 4 or 5))
                SaveReference(mesa,now,"REFERENCIA_TRAS_REINICIO",old?.FirstObservedAt??now);
            else if(mesa.StatusMesa==2 && fingerprint!=old!.Fingerprint)
            { var kind=mesa.Payments.Where(p=>p.EsEfectivo).Sum(p=>p.Monto)<old.CashNet||mesa.Payments.Any(p=>p.EsEfectivo&&p.Monto<0)?ObservationKind.Devolucion:ObservationKind.Ambiguo;AddEvent(events,BuildEvent(mesa,now,kind,kind==ObservationKind.Devolucion?"cambio posterior con efecto negativo observado durante reinicio":"cambio posterior observado durante reinicio; no es un cobro nuevo",batch.Snapshots,mode));SaveReference(mesa,now,kind.ToString());}
            else if(mesa.StatusMesa is 3 or 4 or 5 && old is not null && old.Status==2)
            { AddEvent(events,BuildEvent(mesa,now,ObservationKind.Cancelacion,$"cambio de estado a {mesa.StatusMesa} observado durante reinicio",batch.Snapshots,mode)); SaveReference(mesa,now,"CANCELACION"); }
            else if(mesa.StatusMesa is 0 or 1 && old is not null && old.Status==2)
            { AddEvent(events,BuildEvent(mesa,now,ObservationKind.Reapertura,"reapertura observada durante reinicio; no es un cobro",batch.Snapshots,mode)); SaveReference(mesa,now,"REAPERTURA"); }
            else SaveReference(mesa,now,old?.State??"REFERENCIA",old?.FirstObservedAt??now);
        }
        _state.LastPoll=now;_state.ReferenceAt=now;Persist();LastStatus="REFERENCIA_TRAS_REINICIO";
        return events;
    }
    private List<ObservationEvent> HandleInconsistent(ReadBatch batch,string? mode)
    {
        var events=new List<ObservationEvent>();
        // An empty InconsistentIds list means every IdMesa in the second pass is treated as
        // suspect.
        var ids=batch.InconsistentIds.Count==0?batch.Snapshots.Select(m=>m.IdMesa).ToHashSet():batch.InconsistentIds.ToHashSet();
        var secondByMesa=batch.Snapshots.GroupBy(m=>m.IdMesa).ToDictionary(g=>g.Key,g=>g.First());
        var firstByMesa=(batch.FirstPass??[]).GroupBy(m=>m.IdMesa).ToDictionary(g=>g.Key,g=>g.First());
        foreach(var id in ids)
        {
            secondByMesa.TryGetValue(id,out var snapshot);
            firstByMesa.TryGetValue(id,out var first);
            // The second-pass snapshot is preferred when it shows StatusMesa 2, then the FirstPass
            // one; if neither shows 2, no event is raised.
            var confirmed=snapshot?.StatusMesa==2?snapshot:first?.StatusMesa==2?first:null;
            if(confirmed is not null) AddEvent(events,BuildEvent(confirmed,batch.DbTimeEnd,ObservationKind.AmbiguoLectura,batch.InconsistencyReason??"lecturas de Mesas y Pagos no coinciden",batch.Snapshots,mode));
            // Every suspect id is quarantined, even with no event, using a zeroed placeholder when
            // neither pass contains it.
            SaveReference(snapshot??first??new MesaSnapshot(id,0,0,0m,null,null,null,[]),batch.DbTimeEnd,StateAmbiguous);
        }
        LastStatus=StateAmbiguous;return events;
    }
    /// <summary>
    /// A reference in this state was confirmed before, so a later 2 counts as reconfirmation, not a
    /// new charge.
    /// </summary>
    private static bool WasPaidBefore(DetectorReference reference)=>reference.State is "REAPERTURA" or "CANCELACION";
    /// <summary>
    /// Checks run in order and the first match wins: payment-composition problems come first, then
    /// timing (settle, gap, delay), then the _idCaja match, then Mixto versus Efectivo.
    /// </summary>
    private (ObservationKind Kind,string Detail) ClassifyNew(MesaSnapshot mesa,bool gap,double gapSeconds,bool settle)
    {
        var cash=mesa.Payments.Where(p=>p.EsEfectivo).ToList();var noCash=mesa.Payments.Where(p=>!p.EsEfectivo).ToList();
        var cashSum=cash.Sum(p=>p.Monto);var noCashSum=noCash.Sum(p=>p.Monto);
        // vmPago puede quedar con IdCajaQuePago semánticamente sucio tras devolución.
        // Una fila puede ser ×0 mientras la otra lleva el efectivo; sumar ceros no prueba ausencia de caja.
        var cashIds=cash.Where(p=>p.Monto>0 && p.IdCajaQuePago is not null).Select(p=>p.IdCajaQuePago!.Value).Distinct().ToList();
        if(mesa.Payments.Count==0)return(ObservationKind.Ambiguo,"cuenta confirmada sin pagos");
        if(cash.Any(p=>p.Monto<0)||cashSum<0)return(ObservationKind.Devolucion,"devolución de efectivo; no es cobro nuevo");
        // Only positive cash rows count toward cashIds. A positive cash row with no IdCajaQuePago
        // also makes the account Ambiguo.
        if(cashIds.Count>1||cash.Any(p=>p.Monto>0&&p.IdCajaQuePago is null))return(ObservationKind.Ambiguo,"efectivo en más de una caja o sin caja");
        if(cash.Count==0)return noCashSum>0?(ObservationKind.Tarjeta,"pago sin efectivo"):(ObservationKind.Ambiguo,"composición de pago no clasificable");
        // This is reached when cash rows exist but net to zero, for example when every row is 0.
        if(cashSum<=0)return(ObservationKind.Ambiguo,"efectivo neto no positivo");
        if(mesa.HoraPago is null)return(ObservationKind.Ambiguo,"StatusMesa=2 con efectivo sin HoraPago");
        if(settle)return(ObservationKind.ReferenciaTardia,"cobro observado durante el asentamiento de arranque");
        if(gap)return(ObservationKind.ObservadoConGap,$"gap de {gapSeconds:0.#}s; no se abre por evento atrasado");
        // With the defaults, a gap of 15 s is not above 30 but is above 10, so the account is
        // ObservadoConRetraso.
        if(gapSeconds>_maxObservationDelaySeconds)return(ObservationKind.ObservadoConRetraso,$"primera observación {gapSeconds:0.#}s después del barrido anterior");
        // An _idCaja of 0 skips this check.
        if(_idCaja>0&&cashIds.Count==1&&cashIds[0]!=_idCaja)return(ObservationKind.Ambiguo,$"el efectivo está en caja {cashIds[0]}, no en {_idCaja}");
        // Mixto needs more than one payment row and a positive non-cash sum.
        if(mesa.Payments.Count>1&&noCashSum>0)return(ObservationKind.Mixto,"efectivo y tarjeta/no efectivo en una caja");
        return(ObservationKind.Efectivo,"efectivo en una caja");
    }
    private ObservationEvent BuildEvent(MesaSnapshot mesa,DateTime now,ObservationKind kind,string detail,IReadOnlyList<MesaSnapshot> all,string? mode,decimal? cashOverride = null,string? fingerprint = null)
    {
        var cash=mesa.Payments.Where(p=>p.EsEfectivo).ToList();var noCash=mesa.Payments.Where(p=>!p.EsEfectivo).ToList();
        // A blank mode becomes "Observación". The caja count uses the same positive-row rule as
        // ClassifyNew, and PulseEligible always starts false.
        return new ObservationEvent(now,string.IsNullOrWhiteSpace(mode) ? "Observación" : mode,mesa.IdMesa,mesa.NumCheque,kind,cashOverride ?? cash.Sum(p=>p.Monto),noCash.Sum(p=>p.Monto),cash.Where(p=>p.Monto>0&&p.IdCajaQuePago is not null).Select(p=>p.IdCajaQuePago!.Value).Distinct().Count(),detail,mesa.Payments.ToList(),false,fingerprint ?? Fingerprint(mesa));
    }
    /// <summary>
    /// The key combines _unidad, _idCaja, IdMesa, Kind and the fingerprint, falling back to one
    /// built from the payments. HashSet.Add returns false for a repeated key, so the event is
    /// dropped, and SeenKeys keeps growing.
    /// </summary>
    private void AddEvent(List<ObservationEvent> events,ObservationEvent evt){var effectiveFingerprint=string.IsNullOrWhiteSpace(evt.Fingerprint)?FingerprintFromEvent(evt):evt.Fingerprint;var key=$"{_unidad}|{_idCaja}|{evt.IdMesa}|{evt.Kind}|{effectiveFingerprint}";if(_state.SeenKeys.Add(key))events.Add(evt);}
    /// <summary>
    /// Payments are ordered by IdPago so that the same rows always produce the same string.
    /// </summary>
    private static string FingerprintFromEvent(ObservationEvent evt)=>string.Join(";",evt.Payments.OrderBy(p=>p.IdPago).Select(p=>$"{p.IdPago}:{p.IdFPago}:{p.Monto}:{p.IdCajaQuePago}"));
    private static string Fingerprint(MesaSnapshot mesa)=>ObservationBatchComparer.Fingerprint(mesa);
    /// <summary>
    /// The reference is replaced wholesale. FirstObservedAt comes from the explicit value, then the
    /// previous reference, then now, while CashNet is the current cash sum.
    /// </summary>
    private void SaveReference(MesaSnapshot mesa,DateTime now,string state,DateTime? first=null)
    {_state.References.TryGetValue(mesa.IdMesa,out var old);_state.References[mesa.IdMesa]=new(){IdMesa=mesa.IdMesa,Fingerprint=Fingerprint(mesa),Status=mesa.StatusMesa,CashNet=mesa.Payments.Where(p=>p.EsEfectivo).Sum(p=>p.Monto),HoraPago=mesa.HoraPago,State=state,FirstObservedAt=first??old?.FirstObservedAt??now,LastObservedAt=now};}
    /// <summary>
    /// A missing path, a missing file or any read or parse failure yields a fresh, uninitialized
    /// state, so the next batch becomes an initial reference.
    /// </summary>
    private DetectorState LoadState()
    {if(string.IsNullOrWhiteSpace(_statePath) || !File.Exists(_statePath))return new();try{return JsonSerializer.Deserialize<DetectorState>(File.ReadAllText(_statePath),_json)??new();}catch{return new();}}
    /// <summary>
    /// The state is written to a .tmp file and moved over the target, so the target is replaced as
    /// a whole. A later successful save clears PersistenceFailed, and exceptions outside the listed
    /// types propagate.
    /// </summary>
    private void Persist()
    {if(string.IsNullOrWhiteSpace(_statePath))return;try{Directory.CreateDirectory(Path.GetDirectoryName(_statePath)!);var tmp=_statePath+".tmp";File.WriteAllText(tmp,JsonSerializer.Serialize(_state,_json));File.Move(tmp,_statePath,true);PersistenceFailed=false;}catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or NotSupportedException or JsonException){PersistenceFailed=true;}}
}
