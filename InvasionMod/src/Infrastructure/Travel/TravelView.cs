/*
 * Adapts the ITravelView port to two UI pieces. Progress, error and clear calls go to the travel
 * overlay, while closing and status calls go to the search panel, each with its arguments
 * unchanged.
 */
using System;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Infrastructure.Ui;

namespace InvasionMod.Infrastructure.Travel
{
    internal sealed class TravelView : ITravelView
    {
        private readonly TravelOverlay _overlay;
        private readonly SearchPanel _panel;

        public TravelView(TravelOverlay overlay, SearchPanel panel)
        {
            _overlay = overlay ?? throw new ArgumentNullException(nameof(overlay));
            _panel = panel ?? throw new ArgumentNullException(nameof(panel));
        }

        public void ShowProgress(string title, string worldName, string status)
        {
            _overlay.Set(title, worldName, status);
        }

        /// <summary>
        /// The overlay adds seconds to its unscaled clock, so the error stays up that long and then
        /// its per-frame Tick clears it.
        /// </summary>
        public void ShowError(string worldName, string message, float seconds)
        {
            _overlay.ShowError(worldName, message, seconds);
        }

        public void Clear()
        {
            _overlay.Clear();
        }

        public void CloseSearch()
        {
            _panel.Close();
        }

        public void ShowSearchStatus(string message)
        {
            _panel.ShowStatus(message);
        }
    }
}
