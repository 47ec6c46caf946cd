/*
 * Contract for registering kitchen orders for automatic serving, cancelling by id, executing one
 * with a success result, and a parameterless check-and-execute pass.
 */
using System;
using Plugin.App.Models.Placement;
using Resto.Front.Api.Data.Kitchen;

namespace Plugin.App.Interfaces
{
    public interface IAutoServeService
    {
        void RegisterForAutoServe(IKitchenOrder kitchenOrder);

        void CancelAutoServe(Guid kitchenOrderId);

        bool ExecuteAutoServe(IKitchenOrder kitchenOrder);

        void CheckAndExecuteAutoServe();
    }
}
