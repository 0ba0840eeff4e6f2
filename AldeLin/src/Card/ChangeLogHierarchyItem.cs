/*
 * Describes one node of a change-log hierarchy: a card, page and field location, linked to its
 * parent by ParentHierarchyId or by the ParentHierarchy reference.
 */
using AldeLin.Pages;
using AldeLin.Model.Configuration;
using AldeLin.Utils;

namespace AldeLin.Card
{
	public class ChangeLogHierarchyItem
	{
		public int Id { get; set; }
		public UnifiedCardId UnifiedCardId { get; set; }

		public string PageName { get; set; }
		public string ListPageName { get; set; }
		public string FieldName { get; set; }

		public int RelationNo { get; set; }
		public int ParentHierarchyId { get; set; }

		public ChangeLogHierarchyItem ParentHierarchy
		{
			get;
			set;
		}
		/// <summary>
		/// -1 marks that there is no relation number and no parent.
		/// </summary>
		public ChangeLogHierarchyItem()
		{
			RelationNo = -1;
			ParentHierarchyId = -1;
		}
	}
}
