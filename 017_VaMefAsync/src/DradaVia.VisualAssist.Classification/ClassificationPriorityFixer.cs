/*
 * Moves the backgrounds of vax_type classifications off the editor's own classification rendering
 * and onto a dedicated adornment layer. When a view is created, ClassificationPriorityFixer
 * reorders the view's classification format map: vax types go above the last cpp entry, and the
 * find-result, marker and breakpoint entries are adjusted. It also sets the map's vax background
 * brushes to near-zero opacity and attaches one BackgroundColorAdorner to the view.
 * WorkingInstances tracks which views share each format map, so the map's change event is
 * subscribed once and re-fades the backgrounds whenever the map is edited. That event is
 * unsubscribed when the last of those views closes. Each adorner redraws the faded colours at full
 * opacity as Borders on its layer, one per tagged span, on every layout change.
 */
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Text.Outlining;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using ViewTaggerBackground = Microsoft.VisualStudio.Text.Tagging.ITagAggregator<Microsoft.VisualStudio.Text.Tagging.ClassificationTag>;


namespace DradaVia.VisualAssist.Classification
{
	#region ClassificationPriorityFixer
	/// <summary>
	/// Establishes an <see cref="IAdornmentLayer"/> to place the adornment on and exports the <see cref="IWpfTextViewCreationListener"/>
	/// that instantiates the adornment on the event of a <see cref="IWpfTextView"/>'s creation
	/// </summary>
	[Export(typeof(IWpfTextViewCreationListener))]
	[ContentType("text")]
	[TextViewRole(PredefinedTextViewRoles.PrimaryDocument)]
	[TextViewRole(PredefinedTextViewRoles.EmbeddedPeekTextView)]
	internal sealed class ClassificationPriorityFixer :
		IWpfTextViewCreationListener
	{
		/// <summary>
		/// Defines the adornment layer for the adornment. This layer is ordered
		/// after the current line fill layer and before the text marker layer in the Z-order
		/// </summary>
		[Export(typeof(AdornmentLayerDefinition))]
		[Name("vax_layer_background_color_workaround")]
		[Order(After = "vax_layer_current_line_fill", Before = "VsTextMarker")]
		[TextViewRole(PredefinedTextViewRoles.PrimaryDocument)]
		[TextViewRole(PredefinedTextViewRoles.EmbeddedPeekTextView)]
		internal AdornmentLayerDefinition BackgroundLayerDefinition = null;

		//	WorkingInstances
		#region WorkingInstances
		private readonly Dictionary<IClassificationFormatMap, List<IWpfTextView>> WorkingInstances = new Dictionary<IClassificationFormatMap, List<IWpfTextView>>();
		#endregion

		/// <summary>
		/// MEF fills these imports. TextViewCreated returns early if the format map, outlining or
		/// aggregator service is missing, and the priority fixes return if TypeRegistry is missing.
		/// </summary>
		[Import]
		internal IViewTagAggregatorFactoryService TagAggregatorFactory = null;
		[Import]
		internal IClassificationFormatMapService FormatMapService = null;
		[Import]
		internal IClassificationTypeRegistryService TypeRegistry = null;
		[Import]
		internal IOutliningManagerService OutliningService = null;

		/// <summary>
		/// Fixes the classification priorities and attaches the background adornment to a newly created view
		/// </summary>
		/// <param name="textView">The <see cref="IWpfTextView"/> upon which the adornment should be placed</param>
		#region TextViewCreated
		public void TextViewCreated(IWpfTextView textView)
		{
			if (textView == null)
				return;

			// Each stage below has its own catch that writes to the host log. A failure in
			// priority fixing therefore still lets the adornment be attached, and the outer catch
			// keeps any exception from reaching the editor's view creation.
			try
			{
				//	Get the classification format map so we can get its current priority order
				if ((FormatMapService == null) || (OutliningService == null) || (TagAggregatorFactory == null))
					return;

				// Several views can return the same format map, which is why the map, not the
				// view, is the key into WorkingInstances below.
				IClassificationFormatMap theFormatMap = FormatMapService.GetClassificationFormatMap(textView);
				if ((theFormatMap != null) && (theFormatMap.CurrentPriorityOrder != null))
				{
					// CurrentPriorityOrder runs from lowest to highest priority, so a name
					// starting with vax_type at index 0 means a vax type holds the lowest slot.
					// Only then are the vax types swapped with the dummy types.
					if ((theFormatMap.CurrentPriorityOrder.Count > 0)
						&& (theFormatMap.CurrentPriorityOrder[0] != null)
						&& (theFormatMap.CurrentPriorityOrder[0].Classification.IndexOf("vax_type")==0))
					{
						doSwapForDefaultPriorityOrder(theFormatMap);
					}

					// The deeper reordering runs only when the host reports an IDE version of 11
					// or later; its exceptions are logged and otherwise ignored.
					if(DradaVia.VisualAssist.Interop.VaManagedService.Get().Settings.IdeVersion >= 11)
					{
						try
						{
							doFixFormatPriorities(theFormatMap);
						}
						catch(Exception e1)
						{
							String out1 = "ERROR: VaMef Exception Caught (FFP):\n" +e1.Message + "\nCallstack:\n" + e1.StackTrace + "\n";
							DradaVia.VisualAssist.Interop.VaManagedService.Get().WriteToLog(out1);
						}
					}

					try
					{
						ViewTaggerBackground theVTaggerBackground=null;

						Microsoft.VisualStudio.Text.ITextBuffer theBuffer1 = null;

						theBuffer1 = textView.TextBuffer;
						// Projection buffers get an aggregator over HighlightTag, and every other
						// buffer gets one over ClassificationTag. Either result is held through
						// the ViewTaggerBackground alias that the adorner consumes.
						if ((theBuffer1 != null)
							&& (theBuffer1.ContentType != null)
							&& (theBuffer1.ContentType.TypeName != null)
							&& (theBuffer1.ContentType.TypeName.Equals("projection", StringComparison.InvariantCultureIgnoreCase))
							)
						{
							theVTaggerBackground = TagAggregatorFactory.CreateTagAggregator<HighlightTag>(textView);
						}
						else
						{
							theVTaggerBackground = TagAggregatorFactory.CreateTagAggregator<ClassificationTag>(textView);
						}
						// Without an aggregator the view gets no adornment and is neither added to
						// WorkingInstances nor hooked for closing.
						if (theVTaggerBackground == null)
							return;
						//	If we have yet to attach the event handler to the
						//	IClassificationFormatMap, do so now
						List<IWpfTextView> theTextViewsPerIClassificationFormatMap = null;
						// A missing key leaves the list null, which marks this as the first view
						// seen for this format map.
						WorkingInstances.TryGetValue(theFormatMap, out theTextViewsPerIClassificationFormatMap);
						if (theTextViewsPerIClassificationFormatMap == null)
						{
							// If one has not been found then we should
							// make one list for all our associated views
							doSwapForCurPriorityOrder(theFormatMap);
							// The map is faded once and then subscribed, so later edits to it are
							// faded again by doCFMEventHandler. This subscription happens only for
							// the first view, because later views find the existing list.
							theFormatMap.ClassificationFormatMappingChanged += this.doCFMEventHandler;

							theTextViewsPerIClassificationFormatMap = new List<IWpfTextView>();
							// Every view, first or not, is then appended to the list and hooked on
							// Closed through doCFMEventHandler. It also gets one
							// BackgroundColorAdorner through its property bag; the bag's type key
							// makes a repeated call reuse the existing adorner instead of creating
							// another.
							WorkingInstances.Add(theFormatMap, theTextViewsPerIClassificationFormatMap);
						}

						//	Add list to the View handling, so we can add/remove the adornment on layout changes
						theTextViewsPerIClassificationFormatMap.Add(textView);
						//	Attach close events
						textView.Closed += this.doCFMEventHandler;
						//	Attach unique instance to every view for layout changes
						textView.Properties.GetOrCreateSingletonProperty(() => new BackgroundColorAdorner(textView, theVTaggerBackground, theFormatMap, this.OutliningService));
					}
					catch(Exception e1)
					{
                        String out1 = "ERROR: VaMef Exception Caught (BgCW2):\n" + e1.Message + "\nCallstack:\n" + e1.StackTrace + "\n";
                        DradaVia.VisualAssist.Interop.VaManagedService.Get().WriteToLog(out1);
					}
				}
			}
			catch(Exception e1)
			{
                String out1 = "ERROR: VaMef Exception Caught (BgCW1):\n" + e1.Message + "\nCallstack:\n" + e1.StackTrace + "\n";
                DradaVia.VisualAssist.Interop.VaManagedService.Get().WriteToLog(out1);
			}
		}
		#endregion

		//	Event Handlers
		#region doCFMEventHandler
		public void doCFMEventHandler(Object aSender, System.EventArgs e)
		{
			//	If the sender is a view, this is as result of WorkingInstances being shutdown
			if(aSender is IWpfTextView)
			{
				IWpfTextView aTextView = (IWpfTextView)aSender;
				// Unsubscribing first keeps a repeated Closed from running this bookkeeping twice
				// for the same view.
				aTextView.Closed -= this.doCFMEventHandler;
				//	Find the list of views the CFM we are currently working with
				IClassificationFormatMap aCFM = this.FormatMapService.GetClassificationFormatMap(aTextView);
				if(aCFM == null)
					return;
				List<IWpfTextView> aWT_List;
				// List.Remove drops one occurrence of the view. When the list empties, the map's
				// handler is detached and its entry removed, so a later view for the same map goes
				// through first-view setup again.
				if(WorkingInstances.TryGetValue(aCFM, out aWT_List) && (aWT_List!=null))
				{
					//	Remove the view if it is on the list
					aWT_List.Remove(aTextView);
					//	If no other views are using the CFM, remove it
					if(aWT_List.Count == 0)
					{
						aCFM.ClassificationFormatMappingChanged -= this.doCFMEventHandler;
						WorkingInstances.Remove(aCFM);
					}
				}
			}
			//	Else, if the sender is CFM, this is as result of something being reprioritised, we need to put it back
			else if(aSender is IClassificationFormatMap)
			{
				IClassificationFormatMap aCFM = (IClassificationFormatMap)aSender;

				// isChanging is true while doSwapForCurPriorityOrder edits this map, so the change
				// notifications caused by its own edits do not start another pass.
				if (!isChanging)
					doSwapForCurPriorityOrder(aCFM);
			}
		}
		#endregion


		#region isChanging
		/// <summary>
		/// Set only for the duration of doSwapForCurPriorityOrder and reset in its finally block,
		/// even when that method throws.
		/// </summary>
		private bool isChanging = false;
		#endregion


		#region doSwapForCurPriorityOrder
		/// <summary>
		/// Opacity given to vax background brushes in the format map. A brush already at or below
		/// this value is left alone, so a pass does not rewrite brushes that an earlier pass
		/// already faded.
		/// </summary>
		private const double TMP_TOLERANCE = 0.00000001;

		private void doSwapForCurPriorityOrder(IClassificationFormatMap aCFM)
		{
			try
			{
				isChanging = true;
				//	Look through our classifications
				bool isBatched = false;
				// A batch is opened only if none is already open, and only a batch opened here is
				// closed, so a caller's open batch is not ended early.
				if (!aCFM.IsInBatchUpdate)
				{
					aCFM.BeginBatchUpdate();
					isBatched = true;
				}
				// Only classifications accepted by IsVaType whose background is a non-empty
				// SolidColorBrush are changed; other brush kinds are skipped.
				foreach (IClassificationType theClassification in aCFM.CurrentPriorityOrder)
				{
					if (null != theClassification && IsVaType(theClassification))
					{ 
						TextFormattingRunProperties formatting = aCFM.GetTextProperties(theClassification);
						if (null != formatting && !formatting.BackgroundBrushEmpty)
						{
							var brush = formatting.BackgroundBrush as SolidColorBrush;
							if (null != brush && brush.Opacity > TMP_TOLERANCE)
							{
								//	Value we have is not necessary the one that we want.
								//	Copy the old brush to have the new desired opacity
								var tmp = new SolidColorBrush(brush.Color) { Opacity = TMP_TOLERANCE };
								// The replacement keeps the colour but has near-zero opacity, so
								// the editor's own background for these types is practically
								// invisible while BackgroundColorAdorner paints the same colour at
								// full opacity. Freezing makes the brush immutable before it is
								// stored in the map.
								tmp.Freeze();
								formatting = formatting.SetBackgroundBrush(tmp);
								// Change notifications from this call or from EndBatchUpdate
								// arrive while isChanging is still true, so doCFMEventHandler
								// ignores them.
								aCFM.SetTextProperties(theClassification, formatting);
							}
						}
					}
				}
				if (isBatched)
				{
					aCFM.EndBatchUpdate();
				}
			}
			finally
			{
				isChanging = false;
			}
		}
		#endregion

		#region IsVaType
		/// <summary>
		/// Accepts names longer than 10 characters that start with "vax_type_" in all lower case or
		/// "VAX_TYPE_" in all upper case; the first character picks which prefix is tested, and
		/// mixed case returns false. For example, "vax_type_var" (12 characters) passes, while
		/// "vax_type_a" (10 characters) fails the length test.
		/// </summary>
		internal static bool IsVaType(IClassificationType type)
		{
			//We look for "vax_type_*" only
			var classification = type.Classification;
			if (classification.Length > 10)
			{
				var c2 = classification[0];
				if ((c2 == 'v') && classification.StartsWith("vax_type_"))
				{
					return true;
				}
				else if ((c2 == 'V') && classification.StartsWith("VAX_TYPE_"))
				{
					return true;
				}
			}
			return false;
		}
		#endregion

        #region doSwapForDefaultPriorityOrder
        /// <summary>
        /// Forces the Back and Fore so they are always above the base types
        /// </summary>
        /// <param name="aCFM"></param>
        private void doSwapForDefaultPriorityOrder(IClassificationFormatMap aCFM)
        {
            if (TypeRegistry == null)
                return;

            // All swaps run in one batch so the map reports a single change after the last swap.
            // Each call exchanges a vax type with a dummy type, so the vax type takes over the
            // dummy's priority slot. The first group covers the base types and the second the _tt
            // variants.
            aCFM.BeginBatchUpdate();

            aCFM.SwapPriorities(TypeRegistry.GetClassificationType("vax_type_var"), TypeRegistry.GetClassificationType("vax_dummy1"));
            aCFM.SwapPriorities(TypeRegistry.GetClassificationType("vax_type_method"), TypeRegistry.GetClassificationType("vax_dummy2"));
            aCFM.SwapPriorities(TypeRegistry.GetClassificationType("vax_type_class"), TypeRegistry.GetClassificationType("vax_dummy3"));
            aCFM.SwapPriorities(TypeRegistry.GetClassificationType("vax_type_macro"), TypeRegistry.GetClassificationType("vax_dummy4"));
            aCFM.SwapPriorities(TypeRegistry.GetClassificationType("vax_type_brace_matching"), TypeRegistry.GetClassificationType("vax_dummy5"));
            aCFM.SwapPriorities(TypeRegistry.GetClassificationType("vax_type_brace_error"), TypeRegistry.GetClassificationType("vax_dummy6"));
            aCFM.SwapPriorities(TypeRegistry.GetClassificationType("vax_type_find_ref"), TypeRegistry.GetClassificationType("vax_dummy7"));
            aCFM.SwapPriorities(TypeRegistry.GetClassificationType("vax_type_find_ref_modified"), TypeRegistry.GetClassificationType("vax_dummy8"));
            aCFM.SwapPriorities(TypeRegistry.GetClassificationType("vax_type_find_result"), TypeRegistry.GetClassificationType("vax_dummy9"));
            aCFM.SwapPriorities(TypeRegistry.GetClassificationType("vax_type_enum_member"), TypeRegistry.GetClassificationType("vax_dummy10"));
            aCFM.SwapPriorities(TypeRegistry.GetClassificationType("vax_type_namespace"), TypeRegistry.GetClassificationType("vax_dummy11"));

            aCFM.SwapPriorities(TypeRegistry.GetClassificationType("vax_type_var_tt"), TypeRegistry.GetClassificationType("vax_dummy12"));
            aCFM.SwapPriorities(TypeRegistry.GetClassificationType("vax_type_method_tt"), TypeRegistry.GetClassificationType("vax_dummy13"));
            aCFM.SwapPriorities(TypeRegistry.GetClassificationType("vax_type_class_tt"), TypeRegistry.GetClassificationType("vax_dummy14"));
            aCFM.SwapPriorities(TypeRegistry.GetClassificationType("vax_type_macro_tt"), TypeRegistry.GetClassificationType("vax_dummy15"));
            aCFM.SwapPriorities(TypeRegistry.GetClassificationType("vax_type_enum_member_tt"), TypeRegistry.GetClassificationType("vax_dummy16"));
            aCFM.SwapPriorities(TypeRegistry.GetClassificationType("vax_type_namespace_tt"), TypeRegistry.GetClassificationType("vax_dummy17"));

            aCFM.EndBatchUpdate();
        }
        #endregion


        #region swapActual
        /// <summary>
        /// Moves the entry at idx1 to idx2 by adjacent swaps, shifting each entry in between down
        /// by one; it does nothing when idx1 is not below idx2. For order [A,B,C,D] with idx1 0 and
        /// idx2 2, swapping A and B gives [B,A,C,D], then swapping A and C gives [B,C,A,D].
        /// CurrentPriorityOrder is read again on each step because every swap changes it. An
        /// exception is logged and leaves the entry wherever it had reached.
        /// </summary>
        private void swapActual(IClassificationFormatMap aCFM, int idx1, int idx2)
		{
			try
			{
				while(idx1 < idx2)
				{
					aCFM.SwapPriorities(aCFM.CurrentPriorityOrder[idx1], aCFM.CurrentPriorityOrder[idx1+1]);
					idx1++;
				}
			}
			catch(Exception e1)
			{
                String out1 = "ERROR: VaMef Exception Caught (IFP):\n" +e1.Message + "\nCallstack:\n" + e1.StackTrace + "\n";
                DradaVia.VisualAssist.Interop.VaManagedService.Get().WriteToLog(out1);
			}
		}
		#endregion

		#region doFixClass
		private void doFixClass(IClassificationFormatMap aCFM)
		{
			IClassificationType aType = null;

			int idx_vax_type_class = 0;
			int idx_vax_type_method = 0;
			int idx_vax_type_macro = 0;
			int idx_vax_type_var = 0;

			int idx_vax_type_enum_member = 0;
			int idx_vax_type_namespace = 0;

			aType = this.TypeRegistry.GetClassificationType("vax_type_class");
			if (null != aType)
			{
				idx_vax_type_class = aCFM.CurrentPriorityOrder.IndexOf(aType);
			}
			aType = this.TypeRegistry.GetClassificationType("vax_type_method");
			if (null != aType)
			{
				idx_vax_type_method = aCFM.CurrentPriorityOrder.IndexOf(aType);
			}
			aType = this.TypeRegistry.GetClassificationType("vax_type_macro");
			if (null != aType)
			{
				idx_vax_type_macro = aCFM.CurrentPriorityOrder.IndexOf(aType);
			}
			aType = this.TypeRegistry.GetClassificationType("vax_type_var");
			if (null != aType)
			{
				idx_vax_type_var = aCFM.CurrentPriorityOrder.IndexOf(aType);
			}
			aType = this.TypeRegistry.GetClassificationType("vax_type_enum_member");
			if (null != aType)
			{
				idx_vax_type_enum_member = aCFM.CurrentPriorityOrder.IndexOf(aType);
			}
			aType = this.TypeRegistry.GetClassificationType("vax_type_namespace");
			if (null != aType)
			{
				idx_vax_type_namespace = aCFM.CurrentPriorityOrder.IndexOf(aType);
			}
			// Zero doubles as the "not found" value in this method. If any of these six types is
			// unregistered or sits at index 0, the method changes nothing.
			if(	(idx_vax_type_class == 0)
				|| (idx_vax_type_method == 0)
				|| (idx_vax_type_macro == 0)
				|| (idx_vax_type_var == 0)
				|| (idx_vax_type_enum_member == 0)
				|| (idx_vax_type_namespace == 0)
				)
				return;

			//	Find the indexes of the find-in-files background types
			int idx_vax_type_find_ref = 0;
			int idx_vax_type_find_ref_modified = 0;
			int idx_vax_type_find_result = 0;

			aType = this.TypeRegistry.GetClassificationType("vax_type_find_ref");
			if (null != aType)
			{
				idx_vax_type_find_ref = aCFM.CurrentPriorityOrder.IndexOf(aType);
			}
			aType = this.TypeRegistry.GetClassificationType("vax_type_find_ref_modified");
			if (null != aType)
			{
				idx_vax_type_find_ref_modified = aCFM.CurrentPriorityOrder.IndexOf(aType);
			}
			aType = this.TypeRegistry.GetClassificationType("vax_type_find_result");
			if (null != aType)
			{
				idx_vax_type_find_result = aCFM.CurrentPriorityOrder.IndexOf(aType);
			}

			//	If either of the find-in-files backgrounds are below our types, move them above our types
			if ((idx_vax_type_find_ref_modified != 0) && (idx_vax_type_find_ref != 0) && (idx_vax_type_find_result != 0)) 
			{
				// The limit is the highest index among class, method, var and macro; enum_member
				// and namespace only gate entry above and do not raise it. Example: class 20,
				// method 22, var 25 and macro 21 give a limit of 25, so a find_ref at 10 is moved
				// to 25.
				int mnpLimit = Math.Max(idx_vax_type_class, idx_vax_type_method);
				mnpLimit = Math.Max(mnpLimit, idx_vax_type_var);
				mnpLimit = Math.Max(mnpLimit, idx_vax_type_macro);

				bool isInBatch = false;
				// A batch is opened only when at least one find type sits below the limit, and
				// isInBatch records it so the batch is ended once at the bottom.
				if ((idx_vax_type_find_ref < mnpLimit) || (idx_vax_type_find_ref_modified < mnpLimit) || (idx_vax_type_find_result < mnpLimit))
				{
					if (!isInBatch)
					{
						aCFM.BeginBatchUpdate();
						isInBatch = true;
					}
					if(idx_vax_type_find_ref < mnpLimit)
					{
						this.swapActual(aCFM, idx_vax_type_find_ref, mnpLimit);
					}
					if(idx_vax_type_find_ref_modified < mnpLimit)
					{
						// Moving find_ref up shifted every entry after it down by one. A
						// find_ref_modified index above the old find_ref index therefore drops by
						// one before its own move.
						if(idx_vax_type_find_ref_modified > idx_vax_type_find_ref)
						{
							--idx_vax_type_find_ref_modified;
						}
						this.swapActual(aCFM, idx_vax_type_find_ref_modified, mnpLimit);
					}
					// find_result moves when it is below the limit or below either find index. Its
					// index drops by one for each earlier move that started below it.
					if(idx_vax_type_find_result < mnpLimit || idx_vax_type_find_result < idx_vax_type_find_ref_modified || idx_vax_type_find_result < idx_vax_type_find_ref)
					{
						if(idx_vax_type_find_result > idx_vax_type_find_ref)
						{
							--idx_vax_type_find_result;
						}
						if(idx_vax_type_find_result > idx_vax_type_find_ref_modified)
						{
							--idx_vax_type_find_result;
						}
						this.swapActual(aCFM, idx_vax_type_find_result, mnpLimit);
					}

					// The three indices are read again after the moves, so the placeholder step
					// below works from the current order.
					aType = this.TypeRegistry.GetClassificationType("vax_type_find_ref");
					if (null != aType)
					{
						idx_vax_type_find_ref = aCFM.CurrentPriorityOrder.IndexOf(aType);
					}
					aType = this.TypeRegistry.GetClassificationType("vax_type_find_ref_modified");
					if (null != aType)
					{
						idx_vax_type_find_ref_modified = aCFM.CurrentPriorityOrder.IndexOf(aType);
					}
					aType = this.TypeRegistry.GetClassificationType("vax_type_find_result");
					if (null != aType)
					{
						idx_vax_type_find_result = aCFM.CurrentPriorityOrder.IndexOf(aType);
					}
				}

				//	But still above the MarkerPlaceHolder, if present
				int idx_markerPlaceholder = 0;
				aType = this.TypeRegistry.GetClassificationType("MarkerPlaceHolder");
				if (null != aType)
				{
					idx_markerPlaceholder = aCFM.CurrentPriorityOrder.IndexOf(aType);
				}
				// This applies when a MarkerPlaceHolder is present and find_ref or
				// find_ref_modified ranks above find_result. find_result is first moved up to the
				// placeholder's index, which shifts the placeholder down by one. If the
				// placeholder then ranks lower, it is moved to the index find_result held before
				// that move.
				if (idx_markerPlaceholder != 0)
				{
					if (idx_vax_type_find_ref > idx_vax_type_find_result
						|| idx_vax_type_find_ref_modified > idx_vax_type_find_result
						)
					{
						if (!isInBatch)
						{
							aCFM.BeginBatchUpdate();
							isInBatch = true;
						}

						this.swapActual(aCFM, idx_vax_type_find_result, idx_markerPlaceholder);

						aType = this.TypeRegistry.GetClassificationType("MarkerPlaceHolder");
						if (null != aType)
						{
							idx_markerPlaceholder = aCFM.CurrentPriorityOrder.IndexOf(aType);
						}
						if (idx_markerPlaceholder < idx_vax_type_find_result)
						{
							this.swapActual(aCFM, idx_markerPlaceholder, idx_vax_type_find_result);
						}
					}
				}

				if (isInBatch)
				{
					aCFM.EndBatchUpdate();
				}
			}
		}
        #endregion

        #region doFixClassForBreakpoint
        private void doFixClassForBreakpoint(IClassificationFormatMap aCFM)
        {
            IClassificationType aType = null;

            int idx_breakpoint_selected = 0;
            int idx_breakpoint_enabled = 0;
            int idx_markerPlaceholder = 0;

            int idx_vax_type_find_result = 0;

            aType = this.TypeRegistry.GetClassificationType("Breakpoint - Selected {LegacyMarker}");
            if (null != aType)
            {
                idx_breakpoint_selected = aCFM.CurrentPriorityOrder.IndexOf(aType);
            }
            aType = this.TypeRegistry.GetClassificationType("Breakpoint (Enabled) {LegacyMarker}");
            if (null != aType)
            {
                idx_breakpoint_enabled = aCFM.CurrentPriorityOrder.IndexOf(aType);
            }

            aType = this.TypeRegistry.GetClassificationType("MarkerPlaceHolder");
            if (null != aType)
            {
                idx_markerPlaceholder = aCFM.CurrentPriorityOrder.IndexOf(aType);
            }

            aType = this.TypeRegistry.GetClassificationType("vax_type_find_result");
            if (null != aType)
            {
                idx_vax_type_find_result = aCFM.CurrentPriorityOrder.IndexOf(aType);
            }
            // find_result's index is the target. The two legacy breakpoint marker types and the
            // MarkerPlaceHolder are moved up to it and end above find_result. With find_result
            // absent, the target is 0 and nothing moves.
            int mnpLimit = idx_vax_type_find_result;

            // && binds tighter than ||, so each pair tests one type being present and below the
            // target. Once any one qualifies, every present type is passed to swapActual, which
            // leaves alone any that are already at or above the target.
            if ((idx_breakpoint_selected != 0) && (mnpLimit > idx_breakpoint_selected)
                || (idx_breakpoint_enabled != 0) && (mnpLimit > idx_breakpoint_enabled)
                || (idx_markerPlaceholder != 0) && (mnpLimit > idx_markerPlaceholder)
                )
            { 
                aCFM.BeginBatchUpdate();
                // Example: with selected at 5, enabled at 8, marker at 9 and find_result at 12,
                // selected moves 5 to 12, so enabled is adjusted to 7. Enabled then moves 7 to 12,
                // and the marker, adjusted from 9 to 7, moves 7 to 12. The final order is
                // find_result, selected, enabled, marker.
                if (idx_breakpoint_selected != 0)
                {
                    this.swapActual(aCFM, idx_breakpoint_selected, mnpLimit);
                }
                if (idx_breakpoint_enabled != 0)
                {
                    if (idx_breakpoint_enabled > idx_breakpoint_selected)
                    {
                        --idx_breakpoint_enabled;
                    }
                    this.swapActual(aCFM, idx_breakpoint_enabled, mnpLimit);
                }
                if (idx_markerPlaceholder != 0)
                {
                    // The marker's index drops by one for each earlier breakpoint move that
                    // started below it, matching the shift that move caused.
                    if ((idx_breakpoint_selected != 0) && (idx_markerPlaceholder > idx_breakpoint_selected))
                    {
                        --idx_markerPlaceholder;
                    }
                    if ((idx_breakpoint_enabled != 0) && (idx_markerPlaceholder > idx_breakpoint_enabled))
                    {
                        --idx_markerPlaceholder;
                    }
                    this.swapActual(aCFM, idx_markerPlaceholder, mnpLimit);
                }
                aCFM.EndBatchUpdate();
            }


        }
        #endregion

        #region doFixFormatPriorities
        private void doFixFormatPriorities(IClassificationFormatMap aCFM)
		{
			if (TypeRegistry == null)
				return;
			if (aCFM.CurrentPriorityOrder.Count == 0)
				return;

			// Zero marks a type not found here. If vax_type_class ranks below cppType, the block
			// below lifts the vax types; otherwise it is skipped.
			int idx_cppClassification2 = 0;
            int idx_thisClassification = 0;

            IClassificationType aType = this.TypeRegistry.GetClassificationType("cppType");
			if (null != aType)
			{
				idx_cppClassification2 = aCFM.CurrentPriorityOrder.IndexOf(aType);
			}

            aType = this.TypeRegistry.GetClassificationType("vax_type_class");
            if (null != aType)
            {
                idx_thisClassification = aCFM.CurrentPriorityOrder.IndexOf(aType);
            }

            //	If our classification is below the base c++ types, move it up
            if (idx_thisClassification < idx_cppClassification2)
            {
                // The scan records, as the target, the index of the last classification whose name
                // starts with "cpp", along with each vax type's position by exact name. A name
                // only has to contain "vax_" to reach those name tests.
                int idx_cppClassification1 = 0;
                int idx_vaeff_macro = 0;
                int idx_vaeff_var = 0;
                int idx_vaeff_find = 0;
                int idx_vaeff_findM = 0;
                int idx_vaeff_findR = 0;
                int idx_vaeff_namespace = 0;
                int idx_vaeff_enumerator = 0; 
                int idx_vaeff_class = 0;
                int idx_vaeff_method = 0;

                int cnt = 0;
                foreach (IClassificationType aClassification in aCFM.CurrentPriorityOrder)
                {
                    if (aClassification != null)
                    {
                        if (aClassification.Classification.IndexOf("cpp") == 0)
                        {
                            idx_cppClassification1 = cnt;
                        }
                        else if (-1 != aClassification.Classification.IndexOf("vax_"))
                        {
                            if (aClassification.Classification == "vax_type_find_ref")
                            {
                                idx_vaeff_find = cnt;
                            }
                            else if (aClassification.Classification == "vax_type_find_ref_modified")
                            {
                                idx_vaeff_findM = cnt;
                            }
                            else if (aClassification.Classification == "vax_type_class")
                            {
                                idx_vaeff_class = cnt;
                            }
                            else if (aClassification.Classification == "vax_type_var")
                            {
                                idx_vaeff_var = cnt;
                            }
                            else if (aClassification.Classification == "vax_type_method")
                            {
                                idx_vaeff_method = cnt;
                            }
                            else if (aClassification.Classification == "vax_type_macro")
                            {
                                idx_vaeff_macro = cnt;
                            }
                            else if (aClassification.Classification == "vax_type_find_result")
                            {
                                idx_vaeff_findR = cnt;
                            }
                            else if (aClassification.Classification == "vax_type_enum_member")
                            {
                                idx_vaeff_enumerator = cnt;
                            }
                            else if (aClassification.Classification == "vax_type_namespace")
                            {
                                idx_vaeff_namespace = cnt;
                            }
                        }
                    }
                    ++cnt;
                }
                // The types move one at a time to the target in a fixed order, macro first and
                // namespace last, and each later index above a moved one is decremented to match
                // the shift. With order [x, macro, method, cppType] the target is 3: macro moves
                // to give [x, method, cppType, macro], and method's index drops from 2 to 1.
                // Method then moves to give [x, cppType, macro, method]. Types already above the
                // target stay put.
                aCFM.BeginBatchUpdate();
                if (idx_vaeff_macro != 0)
                {
                    swapActual(aCFM, idx_vaeff_macro, idx_cppClassification1);
                    if (idx_vaeff_method > idx_vaeff_macro)
                        --idx_vaeff_method;
                    if (idx_vaeff_var > idx_vaeff_macro)
                        --idx_vaeff_var;
                    if (idx_vaeff_class > idx_vaeff_macro)
                        --idx_vaeff_class;
                    if (idx_vaeff_findM > idx_vaeff_macro)
                        --idx_vaeff_findM;
                    if (idx_vaeff_find > idx_vaeff_macro)
                        --idx_vaeff_find;
                    if (idx_vaeff_findR > idx_vaeff_macro)
                        --idx_vaeff_findR;
                    if (idx_vaeff_enumerator > idx_vaeff_macro)
                        --idx_vaeff_enumerator;
                    if (idx_vaeff_namespace > idx_vaeff_macro)
                        --idx_vaeff_namespace;
                }
                if (idx_vaeff_method != 0)
                {
                    swapActual(aCFM, idx_vaeff_method, idx_cppClassification1);
                    if (idx_vaeff_var > idx_vaeff_method)
                        --idx_vaeff_var;
                    if (idx_vaeff_class > idx_vaeff_method)
                        --idx_vaeff_class;
                    if (idx_vaeff_findM > idx_vaeff_method)
                        --idx_vaeff_findM;
                    if (idx_vaeff_find > idx_vaeff_method)
                        --idx_vaeff_find;
                    if (idx_vaeff_findR > idx_vaeff_method)
                        --idx_vaeff_findR;
                    if (idx_vaeff_enumerator > idx_vaeff_method)
                        --idx_vaeff_enumerator;
                    if (idx_vaeff_namespace > idx_vaeff_method)
                        --idx_vaeff_namespace;
                }
                if (idx_vaeff_var != 0)
                {
                    swapActual(aCFM, idx_vaeff_var, idx_cppClassification1);
                    if (idx_vaeff_class > idx_vaeff_var)
                        --idx_vaeff_class;
                    if (idx_vaeff_findM > idx_vaeff_var)
                        --idx_vaeff_findM;
                    if (idx_vaeff_find > idx_vaeff_var)
                        --idx_vaeff_find;
                    if (idx_vaeff_findR > idx_vaeff_var)
                        --idx_vaeff_findR;
                    if (idx_vaeff_enumerator > idx_vaeff_var)
                        --idx_vaeff_enumerator;
                    if (idx_vaeff_namespace > idx_vaeff_var)
                        --idx_vaeff_namespace;
                }
                if (idx_vaeff_class != 0)
                {
                    swapActual(aCFM, idx_vaeff_class, idx_cppClassification1);
                    if (idx_vaeff_findM > idx_vaeff_class)
                        --idx_vaeff_findM;
                    if (idx_vaeff_find > idx_vaeff_class)
                        --idx_vaeff_find;
                    if (idx_vaeff_findR > idx_vaeff_class)
                        --idx_vaeff_findR;

                    if (idx_vaeff_enumerator > idx_vaeff_class)
                        --idx_vaeff_enumerator;
                    if (idx_vaeff_namespace > idx_vaeff_class)
                        --idx_vaeff_namespace;
                }
                if (idx_vaeff_find != 0)
                {
                    swapActual(aCFM, idx_vaeff_find, idx_cppClassification1);
                    if (idx_vaeff_findM > idx_vaeff_find)
                        --idx_vaeff_findM;
                    if (idx_vaeff_findR > idx_vaeff_find)
                        --idx_vaeff_findR;
                    if (idx_vaeff_enumerator > idx_vaeff_find)
                        --idx_vaeff_enumerator;
                    if (idx_vaeff_namespace > idx_vaeff_find)
                        --idx_vaeff_namespace;
                }
                if (idx_vaeff_findM != 0)
                {
                    swapActual(aCFM, idx_vaeff_findM, idx_cppClassification1);
                    if (idx_vaeff_findR > idx_vaeff_findM)
                        --idx_vaeff_findR;
                    if (idx_vaeff_enumerator > idx_vaeff_findM)
                        --idx_vaeff_enumerator;
                    if (idx_vaeff_namespace > idx_vaeff_findM)
                        --idx_vaeff_namespace;
                }
                if (idx_vaeff_findR != 0)
                {
                    swapActual(aCFM, idx_vaeff_findR, idx_cppClassification1);
                    if (idx_vaeff_enumerator > idx_vaeff_findR)
                        --idx_vaeff_enumerator;
                    if (idx_vaeff_namespace > idx_vaeff_findR)
                        --idx_vaeff_namespace;
                }
                if (idx_vaeff_enumerator != 0)
                {
                    swapActual(aCFM, idx_vaeff_enumerator, idx_cppClassification1);
                    if (idx_vaeff_namespace > idx_vaeff_enumerator)
                        --idx_vaeff_namespace;
                }
                if (idx_vaeff_namespace != 0)
                {
                    swapActual(aCFM, idx_vaeff_namespace, idx_cppClassification1);
                }
                aCFM.EndBatchUpdate();
            }

            //	Call the older functions
            if (Interop.VaManagedService.Get().Settings.IdeVersion >= 14)
            {
                try
                {
                    doFixClass(aCFM);
                }
                catch (Exception e1)
                {
                    String out1 = "ERROR: VaMef Exception Caught (FVFP):\n" + e1.Message + "\nCallstack:\n" + e1.StackTrace + "\n";
                    DradaVia.VisualAssist.Interop.VaManagedService.Get().WriteToLog(out1);
                }
            }
            try
            {
                doFixClassForBreakpoint(aCFM);
            }
            catch (Exception e1)
            {
                String out1 = "ERROR: VaMef Exception Caught (FBFP):\n" + e1.Message + "\nCallstack:\n" + e1.StackTrace + "\n";
                DradaVia.VisualAssist.Interop.VaManagedService.Get().WriteToLog(out1);
            }
        }
		#endregion
    }
	#endregion

	#region class BackgroundColorAdorner
	/// <summary>
	/// Draws the background colours of the tagged classifications on one view
	/// </summary>
	internal sealed class BackgroundColorAdorner
	{
		/// <summary>
		/// Opacity applied to the drawn background
		/// </summary>
		private const double c_Opacity = 1.0;

		/// <summary>
		/// Adornment layer to place custom visuals onto
		/// </summary>
		private IAdornmentLayer _layer;

		/// <summary>
		/// The current instance of <see cref="IWpfTextView"/>
		/// </summary>
		IWpfTextView _theTextView;

		/// <summary>
		/// The adorner owns this aggregator and disposes it when the view closes. The format map
		/// supplies colours and priority order. The outlining manager may be null, in which case
		/// collapsed text is not excluded.
		/// </summary>
		ViewTaggerBackground _theTagger;
		IClassificationFormatMap _theCFM;
		IOutliningManager _theOutlining;

		/// <summary>
		/// Initializes a new instance of the <see cref="BackgroundColorAdorner"/> class
		/// </summary>
		/// <param name="textView">Text view to create the adornment </param>
		/// <param name="theTagger">Tag aggregator providing the classified spans</param>
		/// <param name="theCFM">Classification format map providing the background colours</param>
		/// <param name="theOutliningService">Service providing the collapsed regions of the view</param>
		#region Constructor
		internal BackgroundColorAdorner(IWpfTextView textView, ViewTaggerBackground theTagger, IClassificationFormatMap theCFM, IOutliningManagerService theOutliningService)
		{
			_theTextView = textView;
			// The name matches the AdornmentLayerDefinition exported by
			// ClassificationPriorityFixer, which orders the layer after the current-line fill and
			// before the text markers.
			_layer = textView.GetAdornmentLayer("vax_layer_background_color_workaround");
			this._theTagger = theTagger;
			this._theCFM = theCFM;
			// Drawing is driven only by layout changes, and Closed triggers the teardown in
			// doCancelEvents.
			this._theTextView.LayoutChanged += this.OnSizeChanged;
			this._theTextView.Closed += this.doDispose;

			this._theOutlining = theOutliningService.GetOutliningManager(textView);
		}
		#endregion

		#region doCancelEvents
		/// <summary>
		/// Detaches everything the constructor attached and removes the property-bag entry keyed by
		/// this type, the key GetOrCreateSingletonProperty used, so the view no longer refers to
		/// the adorner. Fields are nulled, so a second call leaves the view alone and does not
		/// dispose the tagger again.
		/// </summary>
		private void doCancelEvents()
		{
			if (this._theTextView != null)
			{
				this._theTextView.Properties.RemoveProperty(typeof(BackgroundColorAdorner));
				this._theTextView.Closed -= this.doDispose;
				this._theTextView.LayoutChanged -= this.OnSizeChanged;

				this._theTextView = null;
			}
			this._layer = null;
			if (this._theTagger != null)
			{
				this._theTagger.Dispose();
				this._theTagger = null;
			}
			this._theCFM = null;
			this._theOutlining = null;
		}
		#endregion

		#region doDispose
		private void doDispose(object sender, System.EventArgs e)
		{
			this.doCancelEvents();
		}
		#endregion

		#region OnSizeChanged
		/// <summary>
		/// Handles whenever the text displayed in the view changes by adding the adornment to any reformatted lines
		/// </summary>
		/// <remarks>This event is raised whenever the rendered text displayed in the <see cref="ITextView"/> changes.</remarks>
		/// <param name="sender">The event raised.</param>
		/// <param name="e">The event arguments.</param>
		private void OnSizeChanged(object sender, TextViewLayoutChangedEventArgs e)
		{
			//	Only add the background when enabled.
			if (!this._theTextView.VisualElement.IsVisible)
				return;
			// VaEnabled is read on each layout pass, so toggling it affects the next lines that
			// are formatted; adornments already on the layer stay until their lines are
			// reformatted.
			if (!DradaVia.VisualAssist.Interop.VaManagedService.Get().Settings.VaEnabled)
				return;

			// Only new or reformatted lines are processed. The editor discards the text-relative
			// adornments of those lines, so each is redrawn from scratch while unchanged lines
			// keep theirs.
			foreach (ITextViewLine line in e.NewOrReformattedLines)
			{
				var lineSpan = line.Extent;
				NormalizedSnapshotSpanCollection aSN1 = new NormalizedSnapshotSpanCollection(lineSpan);
				NormalizedSnapshotSpanCollection aSN;
				if (this._theOutlining != null)
				{
					// Collapsed outlining regions on the line are mapped to the new snapshot and
					// subtracted, so text hidden behind a collapsed region gets no background. For
					// a line spanning 0 to 40 with a collapsed region 10 to 30, tags are requested
					// only for 0 to 10 and 30 to 40.
					var CollapsedInlines = this._theOutlining.GetCollapsedRegions(lineSpan);
					if (CollapsedInlines.Any())
					{
						var aCollapsibleSpans = CollapsedInlines.Select(x => x.Extent.GetSpan(e.NewSnapshot));
						var aSN2 = new NormalizedSnapshotSpanCollection(aCollapsibleSpans);
						aSN = NormalizedSnapshotSpanCollection.Difference(aSN1, aSN2);
					}
					else
					{
						aSN = aSN1;
					}
				}
				else
				{
					aSN = aSN1;
				}

				// Each tag's colour comes from the format map rather than from the tag, so an edit
				// to the map shows up on the next layout without a new tag.
				foreach (var tagSpan in this._theTagger.GetTags(aSN))
				{
					var tag = tagSpan.Tag;

					TextFormattingRunProperties formatting = this._theCFM.GetTextProperties(tag.ClassificationType);
					if (formatting != null && !formatting.BackgroundBrushEmpty)
					{
						var brush = formatting.BackgroundBrush as SolidColorBrush;
						if(brush != null)
						{
							// A fresh full-opacity copy of the map colour is drawn, undoing the
							// near-zero opacity that doSwapForCurPriorityOrder stored for vax
							// types. It is frozen so it can be shared by every Border drawn for
							// this tag.
							var thePenForBg = new SolidColorBrush(brush.Color) { Opacity = c_Opacity };
							thePenForBg.Freeze();

							// The tag span is mapped to the view's current snapshot; one tag can
							// yield several spans, and each is drawn separately.
							foreach (var vspan in tagSpan.Span.GetSpans(this._theTextView.TextSnapshot))
							{
								//	Turns out that the root renderer for TextView is a Canvas (phew!) so we can actually use absolute positioning to ensure this highlight DOES NOT
								//	impact the size of the model :)
								var theMarkerGeo = this._theTextView.TextViewLines.GetMarkerGeometry(vspan);
								// A span with no marker geometry, such as one outside the
								// formatted lines, gets no Border.
								if (theMarkerGeo != null)
								{
									var theLeft = theMarkerGeo.Bounds.Left;
									var theWidth = theMarkerGeo.Bounds.Width;

									// Prepare the bufer to be drawn
									var theThing = new Border();
									theThing.Width = theWidth;
									// The box is one unit taller than the text but never taller
									// than the line, so it stays within its own line. For example,
									// TextHeight 15 with Height 16 gives 16, and with Height 15.5
									// gives 15.5.
									var theheight = line.TextHeight + 1.0;
									if (theheight > line.Height) theheight = line.Height;
									theThing.Height = theheight;
									Canvas.SetLeft(theThing, theLeft);
									Canvas.SetTop(theThing, line.TextTop);
									theThing.Background = thePenForBg;

									// The Z-index is the classification's priority index, so where
									// backgrounds overlap the higher-priority classification's
									// Border is drawn on top. A type absent from the order (-1) is
									// clamped to 0.
									int idx = this._theCFM.CurrentPriorityOrder.IndexOf(tag.ClassificationType);
									if (idx < 0)
										idx = 0;
									Panel.SetZIndex(theThing, idx);

									// TextRelative positioning with vspan as the visual span lets
									// the editor remove the Border when that text is reformatted;
									// no tag or removal callback is kept.
									_layer.AddAdornment(AdornmentPositioningBehavior.TextRelative, vspan, null, theThing, null);
								}
							}
						}
					}
				}
			}
		}
		#endregion
	}
	#endregion
}
