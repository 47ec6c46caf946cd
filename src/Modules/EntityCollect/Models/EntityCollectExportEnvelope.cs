using System;

namespace Plugin.App.Modules.EntityCollect.Models
{
    /// <summary>
    /// Конверт JSON-выгрузки результата метода Front API.
    /// </summary>
    public sealed class EntityCollectExportEnvelope
    {
        /// <summary>
        /// Имя метода Front API.
        /// </summary>
        public string Method { get; set; } = null!;

        /// <summary>
        /// Категория метода.
        /// </summary>
        public string Category { get; set; } = null!;

        /// <summary>
        /// Дата и время сбора данных.
        /// </summary>
        public DateTime CollectedAt { get; set; }

        /// <summary>
        /// Полезные данные метода.
        /// </summary>
        public object? Data { get; set; }
    }
}
