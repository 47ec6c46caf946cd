using System;
using Newtonsoft.Json;
using Plugin.App.Modules.EntityCollect.Helpers;

namespace Plugin.App.Modules.EntityCollect.Models
{
    /// <summary>
    /// Результат задачи сбора сущностей.
    /// </summary>
    public sealed class EntityCollectTaskResult
    {
        /// <summary>
        /// Имя метода Front API.
        /// </summary>
        [JsonProperty("method")]
        public string Method { get; set; } = null!;

        /// <summary>
        /// Категория метода.
        /// </summary>
        [JsonProperty("category")]
        public string Category { get; set; } = null!;

        /// <summary>
        /// Имя задачи плагина.
        /// </summary>
        [JsonProperty("task_name")]
        public string TaskName { get; set; } = null!;

        /// <summary>
        /// Способ доставки: inline или attachment.
        /// </summary>
        [JsonProperty("delivery")]
        public string Delivery { get; set; } = null!;

        /// <summary>
        /// Дата сбора данных.
        /// </summary>
        [JsonProperty("collected_at", NullValueHandling = NullValueHandling.Ignore)]
        public DateTime? CollectedAt { get; set; }

        /// <summary>
        /// Полезные данные (для inline-режима).
        /// </summary>
        [JsonProperty("data", NullValueHandling = NullValueHandling.Ignore)]
        public object? Data { get; set; }

        /// <summary>
        /// Создаёт результат из конверта выгрузки.
        /// </summary>
        /// <param name="envelope">Конверт с данными.</param>
        /// <param name="delivery">Способ доставки.</param>
        /// <param name="taskName">Имя задачи.</param>
        /// <returns>Результат для terminal task complete.</returns>
        public static EntityCollectTaskResult FromEnvelope(
            EntityCollectExportEnvelope envelope,
            EntityCollectDeliveryMode delivery,
            string taskName)
        {
            // The inline mode copies the collected data and the time of collection into the
            // result. Every other mode returns only the identifying fields, and Data and
            // CollectedAt are then left out of the JSON.
            string deliveryValue = EntityCollectDeliveryModeConverter.ToJsonValue(delivery);

            if (delivery == EntityCollectDeliveryMode.Inline)
                return new EntityCollectTaskResult
                {
                    Method = envelope.Method,
                    Category = envelope.Category,
                    TaskName = taskName,
                    Delivery = deliveryValue,
                    CollectedAt = envelope.CollectedAt,
                    Data = envelope.Data
                };

            return new EntityCollectTaskResult
            {
                Method = envelope.Method,
                Category = envelope.Category,
                TaskName = taskName,
                Delivery = deliveryValue
            };
        }
    }
}
