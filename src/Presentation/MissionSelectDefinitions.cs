/*
 * Holds the data for one mission entry and turns a card's input flags into a single visual state.
 */
using System;
using UnityEngine;

namespace Ember.Presentation
{
    [Serializable]
    public sealed class MissionDefinition
    {
        public string missionId, missionNumber, displayName;
        [TextArea(2, 5)] public string description;
        public string missionMode, startingCondition, enemyDescription;
        public string sceneName;
        public MissionType type;
        /// <summary>
        /// The constructor always replaces this default, so it only applies when the object is
        /// created some other way.
        /// </summary>
        public Color accent = new Color(0.13f, 0.83f, 0.8f);
        public MissionDefinition(string id, string number, string name, string scene, MissionType missionType, Color missionAccent)
        {
            missionId = id; missionNumber = number; displayName = name; sceneName = scene;
            type = missionType; accent = missionAccent;
        }
    }

    //Per-card visual state derived from availability, press, selection and hover.
    public sealed class MissionCardUI
    {
        public MissionDefinition Definition { get; private set; }
        public MissionCardState State { get; private set; } = MissionCardState.Normal;

        public MissionCardUI(MissionDefinition definition) { Definition = definition; }

        public void SetState(bool selected, bool hovered, bool pressed, bool enabled = true)
        {
            // Disabled overrides everything; otherwise pressed beats selected, selected beats
            // hovered, and hovered beats normal.
            State = enabled ? (pressed ? MissionCardState.Pressed : selected ? MissionCardState.Selected :
                    hovered ? MissionCardState.Hovered : MissionCardState.Normal) : MissionCardState.Disabled;
        }
    }
}
