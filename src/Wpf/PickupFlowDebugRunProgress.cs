namespace Plugin.App.Wpf
{
    /// <summary>Состояние прогресса прогона для UI.</summary>
    public sealed class PickupFlowDebugRunProgress
    {
        /// <summary>Индекс текущего цикла.</summary>
        public int CycleIndex { get; set; }

        /// <summary>Всего циклов в прогоне.</summary>
        public int TotalCycles { get; set; }

        /// <summary>Краткий идентификатор фазы цикла для отображения.</summary>
        public string PhaseCaption { get; set; }

        /// <summary>
        /// Count of orders created so far in the run.
        /// </summary>
        public int OrdersCreatedSoFar { get; set; }

        /// <summary>
        /// Count of cycles so far that ended in full success.
        /// </summary>
        public int FullSuccessSoFar { get; set; }
    }
}
