using System;

namespace PelvaRex
{
    /// <summary>
    /// One fruit a player put on the fruit skewer: its item-drop category and weight.
    /// </summary>
    [Serializable]
    public class AnalyticsFruitData
    {
        public string category_name;
        public int weight;

        public AnalyticsFruitData(string categoryName, int weight)
        {
            category_name = categoryName;
            this.weight = weight;
        }
    }
}
