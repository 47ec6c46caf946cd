// Stand-in for iikoFront's organization data: terminals, kitchen section, printers, credentials.
using System;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api.InMemory
{
    internal sealed class Terminal : ITerminal
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    internal sealed class TerminalsGroup : ITerminalsGroup
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public ITerminal MainTerminal { get; set; }
    }

    internal sealed class RestaurantSection : IRestaurantSection
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public ITerminalsGroup TerminalsGroup { get; set; }
    }

    internal sealed class Credentials : ICredentials
    {
        public string UserName { get; set; }
    }

    /// <summary>A printer of the host; what it printed is read with <see cref="InMemoryHost.GetPrinted"/>.</summary>
    public sealed class Printer : IPrinterQueueRef
    {
        /// <summary>Creates a printer.</summary>
        public Printer(string name) => Name = name;

        /// <summary>Printer name.</summary>
        public string Name { get; }

        /// <inheritdoc />
        public override string ToString() => Name;
    }
}
