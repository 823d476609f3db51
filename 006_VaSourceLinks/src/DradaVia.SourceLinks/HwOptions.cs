using System;
using System.Collections.Generic;
using System.IO;

namespace DradaVia.SourceLinks
{
    /// <summary>
    /// Holds the HwLinkOptions objects and the general Source Links options.
    /// </summary>
    public sealed class HwOptions
    {
        private List<HwLinkOptions> allLinks = new List<HwLinkOptions>();
        private List<HwLinkOptions> validLinks;
        private List<HwLinkOptions> removedLinks;
        private List<Guid> createdDefaultLinks = new List<Guid>();

        private bool enabled;
        private bool enableInPlainText;
        private HwMouseAction mouseAction;
        private bool showAction = true;
        private bool dirtyOptions;
        private int regexTimeout = 100;
        private string newPluginPaths;
        internal ChoiceKind optionsState;
        private SolutionSettings solutionLinks;

        internal string NewPluginPaths {
            get {
                return newPluginPaths;
            }
            set {
                if ( newPluginPaths != value ) {
                    newPluginPaths = value;
                    dirtyOptions = true;
                }
            }
        }

        internal SolutionSettings SolutionLinkSettings {
            get {
                return solutionLinks ?? ( solutionLinks = new SolutionSettings () );  
            }
        }

        internal void MarkSolutionSaved () {
            solutionLinks?.SetSaved ( true );
        }

        /// <summary>
        /// Add HwLinkOptions as a copy so you can make changes to it without the need
        /// to use the same object as global settings.
        /// </summary>
        internal HwLinkOptions [] AllLinksCopy {
            get {
                return allLinks.ToArray ();
            }
        }

        ///<summary>
        /// Private method to update the internal list of valid links 
        /// Called whenever something changes that would invalidate this list.
        /// This occurs often enough that it's more efficient to keep a cached list of these
        /// and update it then to check validity every time it is requested. 
        ///</summary>
        private void UpdateValidLinks () {
            if ( !Enabled )
                return;

            if ( validLinks == null ) {
                
                validLinks = new List<HwLinkOptions> ();

                foreach ( var link in allLinks ) {
                    if ( link != null ) {

                        if ( link.IsPluginSupported ) {
                            validLinks.Add ( link );
                        }
                        else {
                            var fixLink = link.FindExisting ();
                            if ( fixLink != null && fixLink.IsPluginSupported ) {
                                link.PluginName = fixLink.PluginName;
                                validLinks.Add ( link );  
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The links that can be used: those whose plugin is supported, or whose plugin
        /// name can be taken over from a matching link. Only available while enabled.
        /// </summary>
        internal HwLinkOptions [] ValidLinksCopy {
            get {
                UpdateValidLinks ();
                if ( validLinks == null ) return new HwLinkOptions [0];

                return validLinks.ToArray ();
            }
        }

        /// <summary>
        /// The number of possible links... doesn't actually reflect the number
        /// of valid links derived from these settings.
        /// </summary>
        internal int AllLinksCount {
            get {
                return allLinks.Count;
            }
        }

        /// <summary>
        /// See ValidLinksCopy for an explanation of what valid means here
        /// </summary>
        internal int ValidLinksCount {
            get {
                UpdateValidLinks ();
                if ( validLinks == null ) return 0;

                return validLinks.Count;
            }
        }

        /// <summary>
        /// Check if the link has been added
        /// </summary>
        internal bool ContainsLink ( HwLinkOptions link ) {
            return allLinks.Contains ( link );
        }

        /// <summary>
        /// Check if the valid links are derived from this source.
        /// </summary>
        internal bool ContainsValidLink ( HwLinkOptions link ) {
            UpdateValidLinks ();
            if ( validLinks == null ) return false;
            
            return validLinks.Contains ( link );
        }

        ///<summary>
        /// Inserts a copy of the valid link at oldIndex at the valid index newIndex.
        ///</summary>
        internal bool TryMoveLink ( int oldIndex, int newIndex ) {
            try {
                UpdateValidLinks ();
                if ( validLinks == null ) return false;

                var link = GetLinkAt ( oldIndex );

                if ( link != null ) {
                    var copy = link.Clone ();
                    InsertAlongsideValidLink ( newIndex, copy );
                    return true;
                }
            }
            catch ( Exception ) {
            }
            return false;
        }

        ///<summary>
        /// Inserts the link at the valid index, in front of the link currently there.
        ///</summary>
        private void InsertAlongsideValidLink ( int index, HwLinkOptions link ) {
            UpdateValidLinks ();
            if ( validLinks == null ) return;

            var current = GetLinkAt ( index, false );
            if ( current == null ) {
                validLinks.Add ( link );
                allLinks.Add ( link );
            }
            else {
                validLinks.Insert ( index, link );
                var allIndex = allLinks.IndexOf ( current );
                if ( allIndex >= 0 ) {
                    allLinks.Insert ( allIndex, link );
                }
                else {
                    allLinks.Add ( link );
                }
            }

            if ( SourceLinkManager.Options == this ) {
                SourceLinkManager.ApplyOptions ( this, this );
            }
            IsDirty = true;
        }

        ///<summary>
        /// Moves the valid link at oldIndex to the valid index newIndex.
        ///</summary>
        internal bool MoveLink ( int oldIndex, int newIndex ) {
            UpdateValidLinks ();
            if ( validLinks == null ) return false;

            if ( oldIndex == newIndex )
                return true;

            try {

                var link = GetLinkAt ( oldIndex );

                if ( link != null ) {
                    allLinks.Remove ( link );
                    validLinks.Remove ( link );

                    InsertAlongsideValidLink ( newIndex, link );

                    return true;
                }
            }
            catch ( Exception ) {
                return false;
            }
            return false;

        }

        ///<summary>
        /// Accesses an HwLinkOptions object via a valid index, same as would be shown in the menu
        ///</summary>
        internal HwLinkOptions GetLinkAt ( int itemOrder, bool executeUpdate = true ) {

            UpdateValidLinks ();

            if ( validLinks == null )
                return null;
            
            if ( itemOrder < validLinks.Count && itemOrder >= 0 )
                return validLinks [ itemOrder ];

            return null;
        }

        ///<summary>
        /// Accesses a removed HwLinkOptions object using the GUID
        ///</summary>
        internal HwLinkOptions FindRemovedLink ( Guid id ) {
            if ( removedLinks != null ) {
                foreach ( var link in removedLinks ) {
                    if ( link.Id == id ) {
                        return link;
                    }
                }
            }
            return null;
        }

        ///<summary>
        /// Accesses a HwLinkOptions object using its GUID, 
        /// optionally also checking the list of removed links.
        ///</summary>
        internal HwLinkOptions FindLinkById ( Guid id, bool getRemovedFromSolution = false ) {
            foreach ( var link in allLinks ) {
                if ( link.Id == id  ) {
                    return link;
                }
            }
            if ( getRemovedFromSolution ) 
                return FindRemovedLink ( id );
            
            return null;
        }

        ///<summary> 
        /// Add a number of HwLinkOptions objects <param name="links"/> to this list. 
        ///</summary>
        internal void AddLinks ( params HwLinkOptions [] links ) {

            if ( links == null || links.Length == 0 )
                return;
            var cnt = allLinks.Count;
            int solutionStartIndex = -1;
            foreach ( var link in links ) {
                if ( link != null ) {

                    if ( allLinks.Count == 0 || link.Scope == HwLinkOptions.LinkScope.SolutionShared ) {
                        allLinks.Add ( link );
                        
                        validLinks = null;
                        continue;

                    }
                    else if ( solutionStartIndex != -1 ) {
                        allLinks.Insert ( solutionStartIndex, link );
                        solutionStartIndex++;
                        validLinks = null;
                    }
                    else {
                        for ( int inx = 0; inx < allLinks.Count; inx++ ) {
                            if ( allLinks [ inx ].Scope == HwLinkOptions.LinkScope.SolutionShared ) {
                                allLinks.Insert ( inx, link );
                                solutionStartIndex = inx + 1;
                                validLinks = null;
                                break;
                            }

                        }
                        if ( solutionStartIndex == -1 ) {
                            allLinks.Add ( link );
                            validLinks = null;
                        }
                    }


                }


            }
            if ( cnt < allLinks.Count ) {
                if ( SourceLinkManager.Options == this ) {
                    SourceLinkManager.ApplyOptions ( this, this );
                }
                dirtyOptions = true;
            }
        }

        ///<summary>
        /// Remove an HwLinkOptions object. The settings will be removed from the next
        /// time that SaveToRegistryAndXML is called, along with any other changes since.
        ///</summary>
        internal bool RemoveLink ( HwLinkOptions item ) {
            if ( allLinks.Remove ( item ) ) {
                validLinks?.Remove ( item );
                PluginInstance.DisposeById ( item.Id );

                if ( removedLinks == null ) removedLinks = new List<HwLinkOptions> ();
                removedLinks.Add ( item );

                SolutionLinkSettings.GetLink ( item.Id )?.MarkDirty ();

                if ( SourceLinkManager.Options == this ) {
                    SourceLinkManager.ApplyOptions ( this, this );
                }
                dirtyOptions = true;
                return true;
            }

            return false;
        }

        ///<summary>
        /// Clears the internal list of links.
        ///</summary>
        internal void ClearLinks () {
            validLinks?.Clear ();
            allLinks.Clear ();
            dirtyOptions = true;
            if ( SourceLinkManager.Options == this ) {
                SourceLinkManager.ApplyOptions ( this, this );
            }

        }

        ///<summary>
        /// True if any of the links has unsaved changes.
        ///</summary>
        internal bool RegistryLinksDirty {
            get {
                foreach ( var link in allLinks ) {
                    if ( link.IsDirty ) return true;
                }
                return false;
            }
        }

        internal bool SolutionLinksDirty => solutionLinks?.IsDirty () == true;

        /// <summary>
        /// Returns true if there are links that have been removed that need to be saved.
        /// </summary>
        internal bool HasRemovedLinks { get => removedLinks?.Count > 0; }

        /// <summary>
        /// Returns true if there are links that need to be saved.
        /// </summary>
        internal bool LinksDirty { get => HasRemovedLinks || RegistryLinksDirty || SolutionLinksDirty; }

        /// <summary>
        /// Returns true if there are options that need to be saved.
        /// </summary>
        internal bool OptionsDirty { get => dirtyOptions; }

        /// <summary>
        /// Returns true if either the links or options need to be saved.
        /// </summary>
        internal bool IsDirty { get => OptionsDirty || LinksDirty; private set => dirtyOptions = value; }

        internal bool Enabled {
            get {
                return enabled;
            }
            set {
                if ( enabled != value ) {
                    enabled = value;
                    dirtyOptions = true;
                }
            }
        }

        internal bool EnableInPlainText {
            get {
                return enableInPlainText;
            }
            set {
                if ( enableInPlainText != value ) {
                    enableInPlainText = value;
                    dirtyOptions = true;
                }
            }
        }

        internal HwMouseAction MouseAction {
            get {
                return mouseAction;
            }
            set {
                if ( mouseAction != value ) {
                    mouseAction = value;
                    dirtyOptions = true;
                }
            }
        }

        internal bool ShowAction {
            get {
                return showAction;
            }
            set {
                if ( showAction != value ) {
                    showAction = value;
                    dirtyOptions = true;
                }
            }
        }


        internal int RegexTimeout {
            get {
                return regexTimeout;
            }
            set {
                if ( regexTimeout != value ) {
                    regexTimeout = value;
                    dirtyOptions = true;
                }
            }
        }


                    
        ///<summary>
        /// Creates links based on static definitions.
        ///</summary>
        ///<param name="firstRunFull">Determines if the full first run list is generated.</param>
        public void AddDefaults ( bool firstRunFull = false ) {

            var defaults = HwLinkOptions.GetDefaultLinks ( firstRunFull );

            AddLinks ( defaults );            
            foreach ( var link in defaults ) {
                if ( !createdDefaultLinks.Contains ( link.Id ) )
                    createdDefaultLinks.Add ( link.Id );                
            }
            
        }

        ///<summary>
        /// Creates links based on static definitions.
        ///</summary>
        public void AddASTDefaults () {
            AddLinks ( HwLinkOptions.GetTestLinks () );
        }

        /// <summary>
        /// Add Solution Specific LinkSettings.
        /// </summary>
        public void AddSolutionLinkSettings () {
            var solutionLinks = SolutionLinkSettings;
            if ( solutionLinks != null ) {
                solutionLinks.SetSaved ( false );
                solutionLinks.Apply ( this );
            }
        }

        

        ///<summary>
        /// Saves all of these settings to the registry.
        ///</summary>
        public void SaveToRegistryAndXML ( bool onlyRegistry ) {
            if ( SolutionIdentity.Current?.SolutionFile == null ) onlyRegistry = true;
            
            if ( SourceLinkManager.IsAstEnabled () && !SolutionIdentity.HasOverride ) {
                IsDirty = false;
                return;
            }

            if ( removedLinks != null ) {
                foreach ( var link in removedLinks ) {
                    PluginUtils.DeleteSettingsStore ( link.Id );
                    SolutionLinkSettings?.GetLink ( link.Id )?.MarkDirty ();
                }
                removedLinks.Clear ();
                removedLinks = null;
            }

            SourceLinkUtil.WriteRegistryValue ( SourceLinkUtil.SourceLinksRegistryPath (), "Enabled", Enabled, false );
            SourceLinkUtil.WriteRegistryValue ( SourceLinkUtil.SourceLinksRegistryPath (), "EnableInPlainText", EnableInPlainText, false );
            SourceLinkUtil.WriteRegistryValue ( SourceLinkUtil.SourceLinksRegistryPath (), "MouseAction", MouseAction, false );
            SourceLinkUtil.WriteRegistryValue ( SourceLinkUtil.SourceLinksRegistryPath (), "ShowAction", ShowAction, false );
            SourceLinkUtil.WriteRegistryValue ( SourceLinkUtil.SourceLinksRegistryPath (), "RegexTimeout", RegexTimeout, false );


            if ( !SourceLinkUtil.ValueExists ( SourceLinkUtil.SourceLinksRegistryPath (), "PluginPaths" ) || ( NewPluginPaths != null && !string.Equals ( NewPluginPaths, SourceLinkUtil.PluginPaths () ) ) ) {
                SourceLinkUtil.WriteRegistryValue ( SourceLinkUtil.SourceLinksRegistryPath (), "PluginPaths", NewPluginPaths ?? SourceLinkUtil.PluginPaths (), false );
            }

            
            var createdPath = Path.Combine ( SourceLinkUtil.SourceLinksRegistryPath (), "CreatedDefaultLinks" );
            SourceLinkUtil.DeleteSettingsKey ( createdPath, false );
            for ( int inx = 0; inx < createdDefaultLinks.Count; inx++ ) {
                SourceLinkUtil.WriteRegistryValue ( createdPath, "ID-" + inx, createdDefaultLinks [ inx ].ToString (), false );
            }

            
            foreach ( var linkCached in SourceLinkUtil.GetSubKeyNames ( SourceLinkUtil.SourceLinksRegistryPath (), false ) ) {
                if ( linkCached.StartsWith ( "Link-" ) ) {
                    SourceLinkUtil.DeleteSettingsKey ( Path.Combine ( SourceLinkUtil.SourceLinksRegistryPath (), linkCached ), false );
                }
            }
            var linkCount = allLinks.Count;
            var subCount = linkCount.ToString ().Length;
            var subFormat = "D" + subCount;

            int regLinkCount = 0;


            foreach ( var link in allLinks ) {                
                if ( link.Scope == HwLinkOptions.LinkScope.PrivateUser ) {
                    link.LoadFromKey ( "Link-" + regLinkCount.ToString ( subFormat ) );
                    regLinkCount++;

                }
                else {
                    if ( !onlyRegistry && link.IsDirty) {

                        link.ApplySolutionSettings ( SolutionLinkSettings );                      

                    }
                }

            }


            if ( !onlyRegistry ) {
                if ( SolutionLinksDirty ) {
                    SolutionLinkSettings.WriteToRegistryEnd ();
                    SolutionLinkSettings.Save ();
                }

                optionsState = ChoiceKind.Choice4;

            }
            else {
                optionsState = ChoiceKind.Choice3;
            }

            IsDirty = false;

        }


        /// <summary>
        /// Returns a new instance of HwOptions that is a default configuration.
        /// </summary>
        public static HwOptions Default {
            get {
                var tempSet = new HwOptions ();
                tempSet.AddDefaults ();
                tempSet.IsDirty = false;
                tempSet.optionsState = ChoiceKind.Choice2;
                return tempSet;
            }
        }

        /// <summary>
        /// Gets the default options first run.
        /// </summary>
        /// <value>The default options first run.</value>
        public static HwOptions DefaultFirstRunFull {
            get {
                var tempSet = new HwOptions ();
                tempSet.AddDefaults ( true );
                tempSet.IsDirty = false;
                tempSet.optionsState = ChoiceKind.Choice2;
                return tempSet;
            }
        }

        /// <summary>
        /// Returns a new instance of HwOptions that is a default configuration for Advanced Source Links AST
        /// </summary>
        public static HwOptions ASTEnabledDefaultOptions {
            get {
                var tempSet = new HwOptions ();
                tempSet.AddDefaults ();
                tempSet.IsDirty = false;
                tempSet.Enabled = true;
                tempSet.optionsState = ChoiceKind.Choice5;
                return tempSet;
            }
        }

        ///<summary>
        /// Returns a default AST configuration and enables it.
        ///</summary>
        public static HwOptions ASTOptions {
            get {
                var tempSet = new HwOptions ();
                tempSet.AddASTDefaults ();
                tempSet.AddSolutionLinkSettings ();
                tempSet.IsDirty = false;
                tempSet.optionsState = ChoiceKind.Choice5;
                tempSet.Enabled = true;
                return tempSet;
            }
        }



        private static bool IsRegistryValid {
            get {
                if ( !SourceLinkUtil.SubKeyExists ( SourceLinkUtil.SourceLinksRegistryPath () ) )
                    return false;

                return SourceLinkUtil.GetValueNames ( SourceLinkUtil.SourceLinksRegistryPath (), false ).Length > 0;

            }
        }

        ///<summary>
        /// If this option can find registry settings it will load them into a new instance of HwOptions
        /// if not it returns a Default instance of HwOptions.
        ///</summary>
        public static HwOptions SavedInRegistryAndXML {
            get {
                HwOptions tempSet = null;
                bool enableDefault = false;

                if ( !IsRegistryValid ) {              

                    enableDefault = SourceLinkUtil.ReadRegistryValue<int> ( SourceLinkUtil.RegistryBasePath (), "FirstRunDialogStatus", 0, false ) == 2;
                    if ( enableDefault ) {
                        tempSet = DefaultFirstRunFull;
                    }
                    else {
                        tempSet = Default;
                    }
                    tempSet.AddSolutionLinkSettings ();
                }
                else {

                    tempSet = new HwOptions ();
                    var addLinks = new List<HwLinkOptions> ();
                    var gotLinks = new HashSet<Guid> ();
                    foreach ( var subName in SourceLinkUtil.GetSubKeyNames ( SourceLinkUtil.SourceLinksRegistryPath (), false ) ) {
                        if ( subName.StartsWith ( "Link-" ) ) {
                            var gLink = new HwLinkOptions ( new SubkeySettingsStore ( SourceLinkUtil.SourceLinksRegistryPath () + "\\" + subName ), HwLinkOptions.LinkScope.PrivateUser );
                            gotLinks.Add ( gLink.Id );
                            addLinks.Add ( gLink );
                        }
                        else if ( subName.Equals ( "CreatedDefaultLinks" ) ) {
                            var createdPath = SourceLinkUtil.SourceLinksRegistryPath () + "\\" + subName;

                            tempSet.createdDefaultLinks.Clear ();
                            foreach ( var valName in SourceLinkUtil.GetValueNames ( createdPath, false ) ) {
                                var value = SourceLinkUtil.ReadRegistryValue<string> ( createdPath, valName, string.Empty, false );
                                Guid g;
                                if ( !string.IsNullOrWhiteSpace ( value ) && Guid.TryParse ( value, out g ) ) {
                                    tempSet.createdDefaultLinks.Add ( g );
                                }
                            }
                        }
                    }

                    tempSet.AddLinks ( addLinks.ToArray () );
                    tempSet.AddSolutionLinkSettings ();

                    var defaultLinks = HwLinkOptions.GetDefaultLinks ( false );                 
                    foreach ( var link in defaultLinks ) {
                        if ( !tempSet.createdDefaultLinks.Contains ( link.Id ) ) {
                            tempSet.AddLinks ( link );
                            tempSet.createdDefaultLinks.Add ( link.Id );
                        }
                    }

                }


                tempSet.Enabled = SourceLinkUtil.ReadRegistryValue<bool> ( SourceLinkUtil.SourceLinksRegistryPath (), "Enabled", false, false ) | enableDefault;
                tempSet.RegexTimeout = SourceLinkUtil.ReadRegistryValue<int> ( SourceLinkUtil.SourceLinksRegistryPath (), "RegexTimeout", 100, false );
                tempSet.EnableInPlainText = SourceLinkUtil.ReadRegistryValue<bool> ( SourceLinkUtil.SourceLinksRegistryPath (), "EnableInPlainText", false, false );
                tempSet.MouseAction = SourceLinkUtil.ReadRegistryValue<HwMouseAction> ( SourceLinkUtil.SourceLinksRegistryPath (), "MouseAction", HwMouseAction.DoubleClick, false );
                tempSet.ShowAction = SourceLinkUtil.ReadRegistryValue<bool> ( SourceLinkUtil.SourceLinksRegistryPath (), "ShowAction", true, false );

                tempSet.IsDirty = tempSet.optionsState == ChoiceKind.Choice2;

                return tempSet;
            }
        }
    }
}
