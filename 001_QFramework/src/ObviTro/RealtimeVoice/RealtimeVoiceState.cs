/*
 * Tracks one realtime voice session as a state machine. BeginAdmission and BeginConnection move it
 * through Admitting to Connecting, and Apply checks each server event against the session id,
 * epoch and per-turn sequence rules before changing state. Turns live in a dictionary keyed by
 * turn id, which counts received audio and text chunks, played chunks and acknowledgements. The
 * caller drives playback through MarkSpeaking, MarkPlayed and TryAcknowledge, each guarded by the
 * session id and the PlaybackVersion it captured, and polls DuePlayedConfirmations for
 * confirmations that timed out. Every path that returns ProtocolError closes the state as Failed
 * and drops all turns.
 */
using System;
using System.Collections.Generic;

namespace ObviTro.RealtimeVoice {
    public sealed class RealtimeVoiceState {
        private sealed class Turn {
            /// <summary>
            /// NextAudio and NextText hold the sequence number the next delta must carry.
            /// LastPlayed starts at -1, so the first MarkPlayed must pass 0. Acks counts
            /// acknowledgements built by TryAcknowledge, which allows at most two.
            /// </summary>
            public long NextAudio,NextText;public long LastPlayed=-1;public bool Finished,Invalidated,Billing,StillGenerating;public int Acks;
            public bool ReadyForPlayed,PlayedAccepted,AwaitingPlayed,RetryPlayed;
            /// <summary>
            /// The value of now given to TryAcknowledge when the acknowledgement was built;
            /// DuePlayedConfirmations measures its timeout from here.
            /// </summary>
            public double PlayedSentAt;
        }
        private readonly Dictionary<string,Turn> turns=new Dictionary<string,Turn>();
        public Lifecycle Status{get;private set;}
        public Activity CurrentActivity{get;private set;}
        public string SessionId{get;private set;}
        /// <summary>
        /// Always 0; Apply and Matches reject any other epoch.
        /// </summary>
        public long Epoch{get{return 0;}}
        public long InputSeq{get;private set;}
        /// <summary>
        /// Bumped by ClearPlayback and never reset, not even by Reset, so a version captured before
        /// an interruption or in an earlier session no longer passes Matches.
        /// </summary>
        public long PlaybackVersion{get;private set;}
        public bool MicEnabled{get;private set;}
        public int MaxInputMs{get;private set;}
        public bool DurationMode{get;private set;}
        /// <summary>
        /// The turn whose reply is awaited while Thinking or Queued; an auto.stopped for that turn
        /// drops the activity back to None.
        /// </summary>
        private string waitingTurnId;
        public void BeginAdmission(){Reset();Status=Lifecycle.Admitting;}
        public void BeginConnection(string session){
            // Valid only straight after BeginAdmission; a blank session id also throws.
            if(Status!=Lifecycle.Admitting||string.IsNullOrWhiteSpace(session))throw new InvalidOperationException();
            SessionId=session;Status=Lifecycle.Connecting;
        }
        public ApplyResult Apply(ServerEvent e){
            if(e==null)return Fail();
            if(Status!=Lifecycle.Connecting&&Status!=Lifecycle.Ready)return ApplyResult.Ignored;
            // Events for another session are dropped, except a session.error that carries a null
            // session id, which passes through.
            if(e.SessionId!=SessionId&&(e.Type!="session.error"||e.SessionId!=null))return ApplyResult.Ignored;
            // A nonzero epoch before auto.ready is fatal; once Ready it is only ignored.
            if(e.Epoch!=0){return Status==Lifecycle.Connecting?Fail():ApplyResult.Ignored;}
            // session.error changes no state here and is reported as Applied.
            if(e.Type=="session.error")return ApplyResult.Applied;
            if(Status==Lifecycle.Connecting){
                if(e.Type!="auto.ready")return Fail();
                MaxInputMs=e.MaxInputMs;MicEnabled=true;DurationMode=e.DurationMode;Status=Lifecycle.Ready;return ApplyResult.Applied;
            }
            if(e.Type=="auto.ready")return Fail();
            Turn turn=null;
            // An unknown turn id creates a turn for any event type except deltas and input text,
            // which fail unless an earlier event registered the turn.
            if(e.TurnId!=null&&!turns.TryGetValue(e.TurnId,out turn)){
                if(e.Type=="auto.audio.delta"||e.Type=="auto.text.delta"||e.Type=="auto.input.text")return Fail();
                turn=new Turn();turns.Add(e.TurnId,turn);
            }
            switch(e.Type){
                case "auto.mic":MicEnabled=e.MicEnabled;break;
                case "auto.input.started":ClearPlayback();CurrentActivity=Activity.Listening;break;
                case "auto.input.ended":waitingTurnId=e.TurnId;CurrentActivity=Activity.Thinking;break;
                case "auto.queued":waitingTurnId=e.TurnId;CurrentActivity=Activity.Queued;break;
                case "auto.billing":turn.Billing=true;break;
                case "auto.turn.ready_for_played":turn.ReadyForPlayed=true;
                    // When a first ack was rejected as still generating, a fresh ready signal
                    // allows one retry ack.
                    if(turn.StillGenerating&&turn.Acks==1)turn.RetryPlayed=true;break;
                case "auto.played.ack":
                    // Ignored for an interrupted turn, before any ack was sent, or after an ack
                    // was already accepted.
                    if(turn.Invalidated||turn.Acks==0||turn.PlayedAccepted)return ApplyResult.Ignored;
                    // Any answer ends the wait, so DuePlayedConfirmations stops timing this turn;
                    // rejection codes other than the two below change nothing else.
                    turn.AwaitingPlayed=false;
                    if(e.Accepted){turn.PlayedAccepted=true;turn.RetryPlayed=false;}
                    else if(e.Code=="AUTO_TURN_INTERRUPTED")turn.Invalidated=true;
                    else if(e.Code=="AUTO_STILL_GENERATING"){turn.StillGenerating=true;turn.ReadyForPlayed=false;}
                    break;
                case "auto.error":
                    if(e.Code=="AUTO_STILL_GENERATING"&&turn!=null&&turn.Acks>0){
                        turn.StillGenerating=true;
                        // In duration mode the turn must see a new ready_for_played before it can
                        // be acknowledged again.
                        if(DurationMode){turn.ReadyForPlayed=false;turn.AwaitingPlayed=false;}
                    }
                    break;
                // A finished stop needs a known, still valid turn. Any other reason invalidates
                // the named turn, or all playback when no turn id is given.
                case "auto.stopped":
                    if(e.Reason=="finished"){if(turn==null)return Fail();if(turn.Invalidated)return ApplyResult.Ignored;turn.Finished=true;}
                    else if(turn==null)ClearPlayback();
                    else{
                        turn.Invalidated=true;
                        // Activity is reset only when the stop touches what is shown: speaking, or
                        // thinking or queued for this same turn.
                        if(CurrentActivity==Activity.Speaking||(waitingTurnId==e.TurnId&&(CurrentActivity==Activity.Thinking||CurrentActivity==Activity.Queued))){
                            CurrentActivity=Activity.None;waitingTurnId=null;
                        }
                    }
                    break;
                case "auto.audio.delta":
                case "auto.text.delta":
                case "auto.input.text":
                    if(turn.Invalidated)return ApplyResult.Ignored;
                    if(turn.Finished||turn.Acks>0)return Fail();
                    // Seq must equal the counter, which then advances: the first audio delta needs
                    // Seq 0 and the next needs 1. Input text has no sequence check.
                    if(e.Type=="auto.audio.delta"&&e.Seq!=turn.NextAudio++)return Fail();
                    if(e.Type=="auto.text.delta"&&e.Seq!=turn.NextText++)return Fail();
                    break;
            }
            return ApplyResult.Applied;
        }
        /// <summary>
        /// Marks every turn invalid but keeps it in the dictionary, so late events for it are
        /// ignored instead of failing as an unknown turn.
        /// </summary>
        public void ClearPlayback(){foreach(Turn turn in turns.Values)turn.Invalidated=true;PlaybackVersion++;CurrentActivity=Activity.None;waitingTurnId=null;}
        public bool IsPlaybackValid(string turn){Turn value;return turns.TryGetValue(turn,out value)&&!value.Invalidated;}
        public bool MarkSpeaking(string session,long epoch,long version){if(!Matches(session,epoch,version))return false;CurrentActivity=Activity.Speaking;return true;}
        public bool MarkPlayed(string session,long epoch,long version,string turn,long seq){
            // Chunks are marked in order and only after they arrive. With NextAudio 3 and
            // LastPlayed -1, seq 0, 1 and 2 succeed in turn, and 3 is refused.
            Turn value;if(!Matches(session,epoch,version)||!turns.TryGetValue(turn,out value)||value.Invalidated||seq!=value.LastPlayed+1||seq>=value.NextAudio)return false;
            value.LastPlayed=seq;return true;
        }
        public bool TryAcknowledge(string session,long epoch,long version,string turn,bool textDisplayed,out string json,double now=0)
        {
            json=null;
            Turn value;
            // Needs a finished turn with at least one chunk, every chunk played and fewer than two
            // acks; on false, json stays null.
            if(!Matches(session,epoch,version)||!turns.TryGetValue(turn,out value)||value.Invalidated||!value.Finished||value.NextAudio==0||value.LastPlayed!=value.NextAudio-1||value.Acks>=2)return false;
            if(DurationMode)
            {
                // Duration mode needs a ready_for_played signal and no accepted ack; a second ack
                // also needs RetryPlayed. Passing records now and marks the turn as waiting for
                // auto.played.ack.
                if(!value.ReadyForPlayed||value.PlayedAccepted||(value.Acks==1&&!value.RetryPlayed))return false;
                value.RetryPlayed=false;value.AwaitingPlayed=true;value.PlayedSentAt=now;
            }
            else if(value.Acks==1)
            {
                // Outside duration mode, a second ack needs both a billing event and a
                // still-generating report.
                if(!(value.Billing&&value.StillGenerating))return false;
            }
            json=Protocol.Ack(SessionId,turn);
            value.Acks++;
            if(CurrentActivity==Activity.Speaking)CurrentActivity=Activity.None;
            return true;
        }
        public IEnumerable<string> DuePlayedConfirmations(double now,Action<string> exhausted)
        {
            foreach(KeyValuePair<string,Turn> entry in turns)
            {
                Turn value=entry.Value;
                // Example: with PlayedSentAt 10, now 14 is skipped and now 15 is due. This is a
                // lazy iterator, so nothing changes until it is enumerated, and turns must not be
                // added during enumeration.
                if(value.Invalidated||!value.AwaitingPlayed||value.PlayedAccepted||now-value.PlayedSentAt<5d)continue;
                value.AwaitingPlayed=false;
                // After one ack the key is yielded and a retry is allowed; after two, exhausted is
                // called instead.
                if(value.Acks==1){value.RetryPlayed=true;yield return entry.Key;}
                else exhausted(entry.Key);
            }
        }
        public bool IsHistoryCommitted(string turn)
        {
            Turn value;
            return turns.TryGetValue(turn,out value)&&value.PlayedAccepted;
        }
        /// <summary>
        /// Returns the current value and then advances it, giving 0, 1, 2 in turn.
        /// </summary>
        public long TakeInputSequence(){if(Status!=Lifecycle.Ready||InputSeq==long.MaxValue)throw new InvalidOperationException();return InputSeq++;}
        private bool Matches(string session,long epoch,long version)
        {
            return Status==Lifecycle.Ready&&session==SessionId&&epoch==0&&version==PlaybackVersion;
        }
        private ApplyResult Fail(){Close(true);return ApplyResult.ProtocolError;}
        public void Close(bool failed){Reset();Status=failed?Lifecycle.Failed:Lifecycle.Idle;}
        /// <summary>
        /// CurrentActivity is reset through ClearPlayback; DurationMode keeps its last value until
        /// the next auto.ready.
        /// </summary>
        private void Reset(){ClearPlayback();turns.Clear();SessionId=null;InputSeq=0;MicEnabled=false;MaxInputMs=0;}
    }
}
