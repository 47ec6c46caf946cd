using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.App.Modules.EntityCollect.Helpers;
using Resto.Front.Api.Data.Orders;
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Brd;

namespace Plugin.App.Modules.EntityCollect.Models
{
    /// <summary>
    /// Базовый payload задачи сбора сущностей.
    /// </summary>
    public abstract class EntityCollectPayloadBase
    {
        /// <summary>
        /// Способ доставки файла с результатом задачи.
        /// </summary>
        [JsonProperty("delivery")]
        [JsonConverter(typeof(EntityCollectDeliveryModeConverter))]
        public EntityCollectDeliveryMode Delivery { get; set; }
    }

    /// <summary>
    /// Payload задачи без параметров метода.
    /// </summary>
    public sealed class EntityCollectSimplePayload : EntityCollectPayloadBase
    {
    }

    /// <summary>
    /// Payload задачи с параметрами метода Front API.
    /// </summary>
    public class EntityCollectTaskPayload : EntityCollectPayloadBase
    {
        /// <summary>
        /// Параметры метода в формате date=2026-06-01 или id=...
        /// </summary>
        [JsonProperty("parameters")]
        public Dictionary<string, JToken> Parameters { get; set; } = new Dictionary<string, JToken>();
    }

    /// <summary>
    /// The order filter is optional. A null Filter means no criteria were sent.
    /// </summary>
    public class OrderTaskPayload : EntityCollectPayloadBase
    {
        /// <summary>
        /// Фильтр выборки заказов. Если не указан, сервер применит фильтр по умолчанию.
        /// </summary>
        [JsonProperty("filter")]
        public OrderFilter? Filter { get; set; }
    }

    /// <summary>
    /// Nullable members act as optional criteria. The two only_ flags are plain bools and default
    /// to false when absent.
    /// </summary>
    public class OrderFilter
    {
        /// <summary>
        /// Начало периода открытия заказа (OpenTime).
        /// </summary>
        [JsonProperty("from_open_time")]
        public DateTime? FromOpenTime { get; set; }

        /// <summary>
        /// Конец периода открытия заказа (OpenTime).
        /// </summary>
        [JsonProperty("to_open_time")]
        public DateTime? ToOpenTime { get; set; }

        /// <summary>Статус заказа.</summary>
        [JsonProperty("status")]
        public OrderStatus? Status { get; set; }

        /// <summary>Номер заказа.</summary>
        [JsonProperty("number")]
        public int? Number { get; set; }

        /// <summary>Название источника заказа.</summary>
        [JsonProperty("origin_name")]
        public string? OriginName { get; set; }

        /// <summary>Признак банкетного заказа.</summary>
        [JsonProperty("is_banquet_order")]
        public bool? IsBanquetOrder { get; set; }

        /// <summary>Только заказы доставки.</summary>
        [JsonProperty("only_delivery_orders")]
        public bool OnlyDeliveryOrders { get; set; }

        /// <summary>Только обычные заказы.</summary>
        [JsonProperty("only_regular_orders")]
        public bool OnlyRegularOrders { get; set; }

        /// <summary>Фильтр по id заказа (точное совпадение).</summary>
        [JsonProperty("id")]
        public Guid? Id { get; set; }

        /// <summary>Фильтр по номеру ревизии заказа.</summary>
        [JsonProperty("revision")]
        public int? Revision { get; set; }

        /// <summary>
        /// Фильтр по статусу доставки (<see cref="Resto.Front.Api.Data.Brd.IDeliveryOrder.DeliveryStatus"/>).
        /// </summary>
        [JsonProperty("delivery_status")]
        public DeliveryStatus? DeliveryStatus { get; set; }

        /// <summary>
        /// Подстрока телефона (<see cref="Resto.Front.Api.Data.Common.IPersonalInfo.Phone"/>, без учёта регистра).
        /// </summary>
        [JsonProperty("phone")]
        public string? Phone { get; set; }

        /// <summary>
        /// Подстрока email (<see cref="Resto.Front.Api.Data.Common.IPersonalInfo.Email"/>, без учёта регистра).
        /// </summary>
        [JsonProperty("email")]
        public string? Email { get; set; }

        /// <summary>
        /// Подстрока имени клиента доставки (<see cref="Resto.Front.Api.Data.Brd.IIikoServiceDeliveryInfo.ClientName"/>, без учёта регистра).
        /// </summary>
        [JsonProperty("client_name")]
        public string? ClientName { get; set; }
    }
}
