/*
 * These plain data shapes are read from and written to pebble_dialog.json: six categories, each a
 * list of lines, and each line carrying text, an audio file name or both.
 */
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Pebble
{
    // A single line to be said.
    public class DialogLine
    {
        /// <summary>
        /// Both fields default to empty, which Speak and ReloadAudio treat as absent.
        /// </summary>
        public string Text = "";
        public string AudioFile = "";
    }

    public class PebbleDialogData
    {
        public List<DialogLine> Broke = new List<DialogLine>();
        public List<DialogLine> Browsing = new List<DialogLine>();
        public List<DialogLine> Greeting = new List<DialogLine>();
        public List<DialogLine> Leaving = new List<DialogLine>();
        public List<DialogLine> Random = new List<DialogLine>();
        public List<DialogLine> Purchase = new List<DialogLine>();
    }
}
