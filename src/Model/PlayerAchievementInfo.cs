using System.Collections.Generic;

namespace Model
{
    /// <summary>
    /// Тотальный DTO ачивки для конкретного игрока.
    /// Оно же отдаётся клиенту по всем ачам (полный список для карусели).
    /// </summary>
    [System.Serializable]
    public class PlayerAchievementInfo
    {
        // статические поля из БД
        public int id;                // ID записи ach_master
        public string code;           // бывш. AchCode
        public string name;
        public string metricCode;     // какой ключ MatchStat обновляет (для совместимости)
        public int[] thresholds;
        
        // динамические вычисляются при отдаче игроку
        public int level;             // 0 = не открыта
        public long progress;         // текущ. значение метрики
        public bool completed;        // true если progress >= threshold
    }
    
    [System.Serializable]
    public class AchievementListWrapper
    {
        public List<PlayerAchievementInfo> achievements;
    }
}
