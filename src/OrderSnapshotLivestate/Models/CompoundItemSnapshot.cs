using System;
using System.Collections.Generic;

namespace Plugin.App.OrderSnapshotLivestate.Models
{
    /// <summary>
    /// Снапшот состава блюда.
    /// </summary>
    public sealed class CompoundItemSnapshot
    {
        /// <summary>
        /// Идентификатор шаблона compound.
        /// </summary>
        public Guid? TemplateId { get; set; }

        /// <summary>
        /// Имя шаблона compound.
        /// </summary>
        public string TemplateName { get; set; }

        /// <summary>
        /// Можно ли объединять продукты.
        /// </summary>
        public bool? AllowProductsCombining { get; set; }

        /// <summary>
        /// Режим шкалы шаблона.
        /// </summary>
        public string TemplateScale { get; set; }

        /// <summary>
        /// Основной компонент.
        /// </summary>
        public CompoundComponentSnapshot PrimaryComponent { get; set; }

        /// <summary>
        /// Вторичный компонент.
        /// </summary>
        public CompoundComponentSnapshot SecondaryComponent { get; set; }

        /// <summary>
        /// Общие модификаторы.
        /// </summary>
        public IList<OrderModifierSnapshot> CommonModifiers { get; set; } = new List<OrderModifierSnapshot>();

        /// <summary>
        /// Доступные общие простые модификаторы.
        /// </summary>
        public IList<AvailableSimpleModifierSnapshot> AvailableCommonSimpleModifiers { get; set; } = new List<AvailableSimpleModifierSnapshot>();

        /// <summary>
        /// Доступные общие групповые модификаторы.
        /// </summary>
        public IList<AvailableGroupModifierSnapshot> AvailableCommonGroupModifiers { get; set; } = new List<AvailableGroupModifierSnapshot>();

        /// <summary>
        /// Доступные простые модификаторы компонентов.
        /// </summary>
        public IList<AvailableSimpleModifierSnapshot> AvailableComponentSimpleModifiers { get; set; } = new List<AvailableSimpleModifierSnapshot>();

        /// <summary>
        /// Доступные групповые модификаторы компонентов.
        /// </summary>
        public IList<AvailableGroupModifierSnapshot> AvailableComponentGroupModifiers { get; set; } = new List<AvailableGroupModifierSnapshot>();
    }
}
