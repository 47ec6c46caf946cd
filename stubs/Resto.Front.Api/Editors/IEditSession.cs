// Stand-in for the iikoFront plug-in API: the edit session and the entity stubs it changes.
using Resto.Front.Api.Editors.Stubs;

namespace Resto.Front.Api.Editors
{
    /// <summary>
    /// Collects order changes; <see cref="IOperationService.SubmitChanges"/> applies them in one step.
    /// </summary>
    public interface IEditSession
    {
        /// <summary>Sets the problem comment of a delivery order.</summary>
        void ChangeDeliveryProblemComment(string problemComment, IDeliveryOrderStub order);

        /// <summary>Sets or clears the problem flag of a delivery order.</summary>
        void ChangeDeliveryProblemStatus(bool hasProblem, IDeliveryOrderStub order);
    }
}

namespace Resto.Front.Api.Editors.Stubs
{
    /// <summary>An order as an edit session target.</summary>
    public interface IOrderStub
    {
    }

    /// <summary>A delivery order as an edit session target.</summary>
    public interface IDeliveryOrderStub : IOrderStub
    {
    }
}
