using System.Collections.Generic;
using UnityEngine;

namespace Model
{
    /// <summary>
    /// Runtime‑структура статистики одной партии одного игрока.
    /// </summary>
    [System.Serializable]
    public class MatchStat
    {
        private readonly Dictionary<string, long> _map = new();
        private readonly HashSet<string>          _once = new();

        /// <summary>Увеличить счётчик.</summary>
        public void Add(string code, long delta)
        {
            _map[code] = _map.TryGetValue(code, out var cur) ? cur + delta : delta;
        }

        /// <summary>Увеличить ТОЛЬКО один раз за матч (flag=true, если увеличили).</summary>
        public bool AddOnce(string code)
        {
            if (_once.Contains(code)) return false;
            _once.Add(code);
            Add(code, 1);
            return true;
        }

        /// <summary>Вернуть текущее значение (0, если не было).</summary>
        public long Get(string code) => _map.TryGetValue(code, out var v) ? v : 0;

        /// <summary>Снимок всех статов.</summary>
        public IReadOnlyDictionary<string, long> Snapshot() => _map;
    }
}
