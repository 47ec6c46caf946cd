// Stand-in for iikoFront's edit session: collects delivery-order changes for SubmitChanges.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;

namespace Resto.Front.Api.InMemory
{
    internal sealed class EditSession : IEditSession
    {
        /// <summary>Changes in the order they were made: the order instance and what to do to its copy.</summary>
        public List<(DeliveryOrder Order, Action<DeliveryOrder> Change)> Changes { get; } =
            new List<(DeliveryOrder, Action<DeliveryOrder>)>();

        public void ChangeDeliveryProblemComment(string problemComment, IDeliveryOrderStub order)
        {
            Changes.Add((AsDeliveryOrder(order), o => o.ProblemComment = problemComment));
        }

        public void ChangeDeliveryProblemStatus(bool hasProblem, IDeliveryOrderStub order)
        {
            Changes.Add((AsDeliveryOrder(order), o => o.HasProblem = hasProblem));
        }

        private static DeliveryOrder AsDeliveryOrder(IDeliveryOrderStub order)
        {
            if (order == null) throw new ArgumentNullException(nameof(order));
            return order as DeliveryOrder
                   ?? throw new ArgumentException("Заказ получен не от этого хоста", nameof(order));
        }
    }
}
