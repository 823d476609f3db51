/*
 * A tree entry outside the normal reference set: it uses kFileRefBit as its id, is excluded from
 * walking, counting, colouring and filtering, has no tooltip, and its action calls
 * SpecialItemAction instead of navigating.
 */
namespace DradaVia.VisualAssist
{
    public class FindReferenceTreeItemSpecial : FindReferenceTreeItem
    {
        public override bool IsWalkingItem { get { return false; } }
        public override bool IsSpecial { get { return true; } }
        public override bool IsCounted { get { return false; } }
        public override bool IsColored { get { return false; } }

        public FindReferenceTreeItemSpecial(FindReferenceTree frtree, FindReferenceTreeItemType type) : base(frtree, type, kFileRefBit)
        {
        }

        public override bool DoAction()
        {
            frtree.frt_callback?.SpecialItemAction(0);
            return true;
        }

        public override void UpdateIsFilteredOut() { }

        public override void UpdateGlobalItemCounters() { }

        protected override string RealToolTip => null;
    }
}
