// Stand-in for Unity ML-Agents (Agent, Academy, VectorSensor, ActionBuffers, the discrete action mask,
// BehaviorParameters). No trainer and no trained model exist here, so every decision is the agent's own Heuristic.
// RequestDecision marks the agent; on the next frame (the next PlayerLoop step) the Academy takes each marked
// agent: CollectObservations into a VectorSensor, WriteDiscreteActionMask, fresh zeroed action buffers sized by the
// agent's BehaviorParameters.ActionSpec, Heuristic, then OnActionReceived. Where Heuristic leaves a masked choice
// in a discrete branch, the lowest enabled index of that branch is taken instead (a branch with every index masked
// keeps the choice). Several requests before that step make one decision. OnEpisodeBegin runs when the agent is
// first enabled and after each EndEpisode; rewards add up per episode. Exceptions in the agent's code are logged.
// The host sets BehaviorParameters.ActionSpec on the agent's prefab (as the inspector does), e.g. MakeDiscrete(5, 10, 3, 10).
using System;
using System.Collections.Generic;
using Unity.MLAgents.Actuators;
using Unity.MLAgents.Policies;
using Unity.MLAgents.Sensors;
using UnityEngine;

namespace Unity.MLAgents
{
    public sealed class Academy
    {
        static Academy instance;
        readonly List<Agent> requested = new List<Agent>();

        public static Academy Instance => instance ??= new Academy();

        /// <summary>True when a trainer is connected; none connects here.</summary>
        public bool IsCommunicatorOn { get; private set; }

        internal void Request(Agent agent)
        {
            requested.RemoveAll(a => a == null); // agents of an ended world, whose step was dropped with it
            if (requested.Contains(agent)) return;
            requested.Add(agent);
            int frame = Time.frameCount;
            PlayerLoop.Post(() => Step(agent, frame));
        }

        void Step(Agent agent, int frame)
        {
            if (Time.frameCount == frame) { PlayerLoop.Post(() => Step(agent, frame)); return; }
            requested.Remove(agent);
            if (agent == null || !agent.isActiveAndEnabled) return;
            try { agent.Decide(); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }

    [RequireComponent(typeof(BehaviorParameters))]
    public class Agent : MonoBehaviour
    {
        sealed class State { public bool initialized; public float cumulativeReward; }
        readonly State state = new State(); // readonly: a clone starts afresh (Instantiate copies no readonly field)

        protected virtual void Awake() { }

        protected virtual void OnEnable()
        {
            if (state.initialized) return;
            state.initialized = true;
            OnEpisodeBegin();
        }

        public virtual void OnEpisodeBegin() { }
        public virtual void CollectObservations(VectorSensor sensor) { }
        public virtual void WriteDiscreteActionMask(IDiscreteActionMask actionMask) { }
        public virtual void OnActionReceived(ActionBuffers actions) { }
        public virtual void Heuristic(in ActionBuffers actionsOut) { }

        public void RequestDecision() => Academy.Instance.Request(this);

        public void AddReward(float increment) => state.cumulativeReward += increment;

        public void EndEpisode()
        {
            state.cumulativeReward = 0f;
            OnEpisodeBegin();
        }

        internal void Decide()
        {
            var branches = GetComponent<BehaviorParameters>().ActionSpec.BranchSizes ?? Array.Empty<int>();
            CollectObservations(new VectorSensor());
            var mask = new DiscreteActionMask(branches);
            WriteDiscreteActionMask(mask);
            var actions = new ActionBuffers(new int[branches.Length]);
            Heuristic(in actions);
            mask.Apply(actions.DiscreteActions);
            OnActionReceived(actions);
        }
    }
}

namespace Unity.MLAgents.Sensors
{
    public class VectorSensor
    {
        internal readonly List<float> observations = new List<float>();

        public void AddObservation(float observation) => observations.Add(observation);
    }
}

namespace Unity.MLAgents.Actuators
{
    public struct ActionSpec
    {
        public int[] BranchSizes;
        public static ActionSpec MakeDiscrete(params int[] branchSizes) => new ActionSpec { BranchSizes = branchSizes };
    }

    public readonly struct ActionSegment<T> where T : struct
    {
        readonly T[] array;
        internal ActionSegment(T[] array) { this.array = array; }
        public int Length => array.Length;
        public T this[int index] { get => array[index]; set => array[index] = value; }
    }

    public readonly struct ActionBuffers
    {
        public ActionSegment<int> DiscreteActions { get; }
        internal ActionBuffers(int[] discrete) { DiscreteActions = new ActionSegment<int>(discrete); }
    }

    public interface IDiscreteActionMask
    {
        void SetActionEnabled(int branch, int actionIndex, bool isEnabled);
    }

    sealed class DiscreteActionMask : IDiscreteActionMask
    {
        readonly bool[][] disabled;

        public DiscreteActionMask(int[] branches)
        {
            disabled = new bool[branches.Length][];
            for (int b = 0; b < branches.Length; b++) disabled[b] = new bool[branches[b]];
        }

        public void SetActionEnabled(int branch, int actionIndex, bool isEnabled) => disabled[branch][actionIndex] = !isEnabled;

        /// <summary>Replaces each masked choice by the lowest enabled index of its branch.</summary>
        public void Apply(ActionSegment<int> actions)
        {
            for (int b = 0; b < disabled.Length; b++)
            {
                int choice = actions[b];
                if (choice >= 0 && choice < disabled[b].Length && !disabled[b][choice]) continue;
                int first = Array.IndexOf(disabled[b], false);
                if (first >= 0) actions[b] = first;
            }
        }
    }
}

namespace Unity.MLAgents.Policies
{
    public class BehaviorParameters : MonoBehaviour
    {
        public int TeamId { get; set; }
        /// <summary>The agent's action branches, as the inspector sets them on the prefab.</summary>
        public ActionSpec ActionSpec { get; set; }
    }
}
