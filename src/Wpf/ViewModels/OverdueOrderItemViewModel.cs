/*
 * Builds a one-line label for an overdue order that names the order and its placement cells
 * grouped by box. The label is computed once in the constructor, so later changes to OrderNumber
 * do not refresh it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Plugin.App.Models;
using Plugin.App.Models.Placement;

namespace Plugin.App.Wpf.ViewModels
{
	public class OverdueOrderItemViewModel : ReactiveObject
	{
		public OverdueOrderItemViewModel(OverdueOrderInfo orderInfo)
		{
			OrderId = orderInfo.OrderId;
			OrderNumber = orderInfo.OrderNumber;
			// A null cell list becomes empty, so PlacementCells is never null afterwards.
			PlacementCells = orderInfo.PlacementCells ?? new List<PlacementCell>();
			
			InitializeDisplayText();
		}

		public Guid OrderId { get; }
		
		[Reactive] public string OrderNumber { get; set; }
		
		public List<PlacementCell> PlacementCells { get; }
		
		[Reactive] 
		public string DisplayText { get; set; }
		
		private void InitializeDisplayText()
		{
			if (PlacementCells == null || PlacementCells.Count == 0)
			{
				DisplayText = $"Заказ №{OrderNumber}";
				return;
			}

			// Boxes are ordered by CabinetNum and cells within each box by Num. For example, cells
			// (box 2, cell 5), (box 1, cell 3) and (box 1, cell 1) give the order number, then box
			// 1 with cells 1 and 3, then box 2 with cell 5. Every part is joined with ", ".
			var groupsByCabinet = PlacementCells
				.GroupBy(c => c.CabinetNum)
				.OrderBy(g => g.Key)
				.ToList();

			var parts = new List<string> { $"Заказ №{OrderNumber}" };

			foreach (var cabinetGroup in groupsByCabinet)
			{
				var cabinetNum = cabinetGroup.Key;
				var cells = cabinetGroup
					.OrderBy(c => c.Num)
					.Select(c => $"Ячейка №{c.Num}")
					.ToList();
				var cellsText = string.Join(", ", cells);
				parts.Add($"Бокс №{cabinetNum}, {cellsText}");
			}
			DisplayText = string.Join(", ", parts);
		}
	}
}
