using System.Windows.Controls;


namespace DradaVia.VisualAssist
{
    public class FindReferenceTreeItemSpecial : FindReferenceTreeItem
    {
        public override bool IsWalkingItem => false;
        public override bool IsSpecial => true;
        public override bool IsCounted => false;
        public override bool IsColored => false;


        public FindReferenceTreeItemSpecial(FindReferenceTree frtree, FindReferenceTreeItemType type)
            : base(frtree, type, 0x80000000) // kFileRefBit
        {
        }


        /// <summary>
        /// Left mouse button double-click or Enter key while the special item is selected.
        /// </summary>
        public override bool DoAction()
        {
            frtree.frt_callback?.SpecialItemAction(0);
            return true;
        }


        public override void UpdateIsFilteredOut()
        {
        }


        public override void UpdateGlobalItemCounters()
        {
            // Let special items be free and OT from counting total items.
        }


        protected override string RealToolTip => null;
    }
}
