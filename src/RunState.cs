using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace CyreVan.AISearch {
    // The states a search run goes through.
    internal enum RunState {
        Idle,
        // Doing the work: before the search, during it, and after, while what
        // it produced is being checked.
        Working,
        // The last step: checking the results and putting the file back.
        Finishing,
        // The end. Nothing happens from here.
        Saved,
        Failed,
        Cancelled,
        Skipped,
    };

    internal static class RunStates {
        /// <summary>
        /// Every state from Saved on counts as ended, so new end states must stay after Saved and
        /// any new running state must go before it.
        /// </summary>
        public static bool IsEnded(RunState s) { return s >= RunState.Saved; }
        // Which colour a state is shown in: running, ready, failed, or grey when
        // it has come to nothing.
        public static int Tone(RunState s) {
            // 2 is ready, 3 failed, 0 grey, and 1 running for Idle, Working and Finishing.
            switch (s) { case RunState.Saved: return 2; case RunState.Failed: return 3;
                case RunState.Cancelled: case RunState.Skipped: return 0; default: return 1; }
        }
        // Which moves are allowed, so nothing walks in the wrong order. Finishing
        // only comes from working.
        public static bool CanMove(RunState from, RunState to) {
            // Nothing leaves an ended state and a move to the same state is refused, so a repeated
            // event cannot run an end step twice.
            if (IsEnded(from) || from == to) { return false; }
            // A run can never go back to Idle once it has left it.
            if (to == RunState.Idle) { return false; }
            return to != RunState.Finishing || from == RunState.Working;
        }
    }
}
