/*
 * Adapts the travel port to two UI objects. Progress, error and clear calls go to the full-screen
 * travel overlay, while closing the search and its status line go to the search panel. It keeps no
 * state of its own and passes each call on unchanged.
 */
using System;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Infrastructure.Ui;
using UnityEngine;

namespace InvasionMod.Infrastructure.Travel
{
    /// <summary>
    /// <see cref="ITravelView"/> sobre Jotunn: el velo del viaje y la linea de estado de la busqueda.
    /// </summary>
    internal sealed class TravelView : ITravelView
    {
        private readonly TravelOverlay _overlay;
        private readonly SearchPanel _panel;

        /// <summary>
        /// Both collaborators are required, so a null one throws here rather than on the first
        /// forwarded call.
        /// </summary>
        public TravelView(TravelOverlay overlay, SearchPanel panel)
        {
            _overlay = overlay ?? throw new ArgumentNullException(nameof(overlay));
            _panel = panel ?? throw new ArgumentNullException(nameof(panel));
        }

        public void ShowProgress(string title, string worldName, string status)
        {
            _overlay.Set(title, worldName, status);
        }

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
