/*
 * State of the dose player and the argument of its PlaybackStateChanged event.
 */
using System;

namespace ZalveLix
{
    public enum PlaybackState
    {
        Stopped,
        Playing,
        Paused
    }

    public class PlaybackStateEventArgs : EventArgs
    {
        private readonly PlaybackState _currentState;

        public PlaybackStateEventArgs(PlaybackState currentState)
        {
            _currentState = currentState;
        }

        /// <summary>
        /// The state the player has just entered.
        /// </summary>
        public PlaybackState CurrentState
        {
            get { return _currentState; }
        }
    }
}
