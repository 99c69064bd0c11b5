/*
 * Draws the list as a horizontal row of covers centred on the selected item, with an optional
 * slide animation between neighbours. Key and mouse handlers only set nextSelectedItemIndex.
 * GetRenderList commits it to selectedItemIndex, either at once or after the animation time has
 * passed. It then lays out the covers around the selection, fades each one by its distance from x
 * = 50, and records their rectangles for click hit-testing. Item elements are reused through a
 * cache keyed by an argument hash, with an aging list that keeps the most recently used first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Xml;

namespace NorveRix.Controls.ListRenderers {
	public class UiListCovers : UiListBase {
		UiStatic backgroundElement;
		UiStatic metadataElement;

		const int VISIBLE_CACHE_MAXITEMS = 20;
		/// <summary>
		/// Defaults to 7 and can be overridden by the skin's visibleItems attribute. While an
		/// animation runs, two extra covers are drawn.
		/// </summary>
		int visibleItems = 7;
		string itemElementName;
		string backgroundElementName;
		string metadataElementName;
		UiStatic positionInfoElement;
		enum AnimationDirection { LEFT, NONE, RIGHT };
		AnimationDirection animationDirection = AnimationDirection.NONE;
		/// <summary>
		/// Rebuilt on every GetRenderList, so clicks are tested against the layout of the last
		/// frame drawn.
		/// </summary>
		Dictionary<RectangleF, int> clickableItems = new Dictionary<RectangleF, int>();
		DateTime animationStartTime = System.DateTime.Now;
		int animationDurationMS = 150;
		bool animationEnabled = false;
		bool animating = false;
		/// <summary>
		/// Holds only the most recent arrow key pressed during an animation, so earlier queued keys
		/// are overwritten.
		/// </summary>
		KeyEventArgs queuedKey = null;
		#region Implementation
		public UiListCovers(UiList.IUiListCallback callback, string backgroundName, string itemName, SkinHelper skinHelper, Hashtable args) :base(callback, skinHelper) {
			backgroundElementName = "Covers" + backgroundName;
			itemElementName = "Covers" + itemName;
			metadataElementName = "CoversSelectionMetaData";
			backgroundElement = new UiStatic(backgroundElementName, args, skinHelper);
			metadataElement = new UiStatic(metadataElementName, args, skinHelper);
			animationEnabled = SettingsHelper.GetInstance().GetSetting("/Settings/General/EnableAnimation", true);
			// read visibleItems param from backgroundElement
			XmlNode element = skinHelper.GetElementNode(backgroundElementName);
			if(element != null && element.Attributes.GetNamedItem("visibleItems") != null) {
				// int.Parse throws if the attribute is not an integer.
				visibleItems = int.Parse(element.Attributes.GetNamedItem("visibleItems").InnerText);
			}
			// optional positioninfo element
			if(skinHelper.ElementIsDefined("CoversPosition")) {
				positionInfoElement = new UiStatic ("CoversPosition", args, skinHelper);
			}
		}

		public override void SetSelectionIndex (int index) {
			base.SetSelectionIndex(index);
			selectedItemIndex = index;
		}

		public override int GetVisibleIndex() {
			// Example: selected 10 with 7 visible gives 7, while selected 2 gives -1, which is
			// clamped to 0.
			int visibleIndex = selectedItemIndex - (visibleItems / 2);
			if(visibleIndex < 0) visibleIndex = 0;
			return visibleIndex;
		}


		protected override void UpdateSelectedMetadata (UiList.ListObject selectedObject) {
			metadataElement.Args = selectedObject.properties;
			metadataElement.Visible = true;
		}

		protected override void ClearSelectedMetadata () {
			metadataElement.Visible = false;
		}



		public override bool OnKeyDown(KeyEventArgs e) {
			bool handled = true;
			// Control-modified keys are left unhandled so that a parent can act on them.
			if(e.Control) {
				// skip, go to parent
				handled = false;
			} else {
				switch(e.KeyCode) {
					case Keys.Up: {
						callback.ExitUp();
					}
					break;

					case Keys.Down: {
						callback.ExitDown();
					}
					break;

					case Keys.Prior: {
						nextSelectedItemIndex = (int)selectedItemIndex;
						// Page up moves five items back and clamps at 0; the selection itself
						// changes only when the next frame is rendered.
						nextSelectedItemIndex -= 5;
						if(nextSelectedItemIndex < 0) nextSelectedItemIndex = 0;
					}
					break;

					case Keys.Next: {
						nextSelectedItemIndex = (int)selectedItemIndex + 5;
						// Example: with 20 items and 17 selected, 22 is clamped to 19.
						if(nextSelectedItemIndex > listObjects.Count-1) nextSelectedItemIndex = listObjects.Count-1;
					}
					break;

					case Keys.Right: {
						// Right does nothing at the last item. During an animation the key is
						// queued and replayed once the slide finishes.
						if(!animating) {
							if(selectedItemIndex < listObjects.Count - 1) {
								nextSelectedItemIndex = (int)selectedItemIndex;
								nextSelectedItemIndex++;
								// animate?
								if(animationEnabled) {
									animationDirection = AnimationDirection.RIGHT;
									animationStartTime = System.DateTime.Now;
									animating = true;
								}
							}
						} else {
							queuedKey = e;
						}
					}
					break;

					case Keys.Left: {
						if(!animating) {
							if(selectedItemIndex > 0) {
								nextSelectedItemIndex = (int)selectedItemIndex;
								nextSelectedItemIndex--;
								if(animationEnabled) {
									animationDirection = AnimationDirection.LEFT;
									animationStartTime = System.DateTime.Now;
									animating = true;
								}
							}
						}  else {
							queuedKey = e;
						}
					}
					break;

					case Keys.Return: {
						if(selectedItemIndex >= 0 && selectedItemIndex < listObjects.Count) {
							callback.ActivateItem(listObjects[selectedItemIndex]);
						}
					}
					break;

					default: {
						handled = false;
					}
					break;
				}
				CheckForSelectionChanged();
			}

			return handled;
		}

		public override bool OnClick(PointF point) {

			// The first rectangle that contains the point wins if covers overlap.
			foreach( RectangleF rect in clickableItems.Keys) {
				if(rect.Contains(point)) {
					nextSelectedItemIndex = (int)clickableItems[rect];
					CheckForSelectionChanged();
					return true;
				}
			}
			return false;
		}

		public override bool OnDblClick (PointF point) {
			foreach( RectangleF rect in clickableItems.Keys) {
				if(rect.Contains(point)) {
					// Double-click commits the selection directly and activates the item, without
					// waiting for a render pass.
					selectedItemIndex = (int)clickableItems[rect];
					callback.ActivateItem(listObjects[selectedItemIndex]);
					return true;
				}
			}
			return false;
		}

		#region Renderer Implementation
		public override bool NeedsRendering() {
			if(animating) {
				return true;
			}
			// deleg
			if(base.NeedsRendering()) {
				return true;
			}
			return false;
		}

		public override List<UiElement>GetRenderList () {
			NeedsRendering();
			List<UiElement> uiElements = new List<UiElement>();
			forceRender = false;
			uiElements.AddRange(backgroundElement.GetRenderList());
			clickableItems = new Dictionary<RectangleF, int>();
			visibleListItems = new List<int>();
			int visibleItems = this.visibleItems;
			// The time elapsed since the current slide started drives both the commit check and
			// the offset of each cover.
			TimeSpan animationProgress = new TimeSpan( (DateTime.Now.Ticks - animationStartTime.Ticks));
			if(animationEnabled & animating) {
				// After 150 ms the pending index is committed. Until then two extra slots are
				// drawn (7 becomes 9), so a cover sliding in from the edge is already placed.
				if(animationProgress.TotalMilliseconds > animationDurationMS) {
					selectedItemIndex = (int)nextSelectedItemIndex;
					CheckForSelectionChanged();
					animating = false;
				} else {
				visibleItems = visibleItems + 2;
				}
			} else {
				selectedItemIndex = (int)nextSelectedItemIndex;
				CheckForSelectionChanged();
			}
			if(positionInfoElement  != null) {
				Hashtable args = new Hashtable();
				args["@positionInfo"] = ((int)selectedItemIndex+1) +"/"+ listObjects.Count;
				positionInfoElement.Args = args;
				uiElements.AddRange(positionInfoElement.GetRenderList());
			}
			// The first slot lies left of the selection and may be negative. Example: selected 1
			// with 7 slots starts at -2. Negative slots are skipped but still counted, which keeps
			// every cover's position relative to the centre.
			int visibleItemIndex = (int)selectedItemIndex - visibleItems/2;
			for(int count = 0; count < visibleItems; count ++) {
				if(visibleItemIndex >= 0 && (visibleItemIndex < listObjects.Count)) {
					bool selected = false;
					if(visibleItemIndex == selectedItemIndex) {
						selected = true;
					}
					string hash = GetArgHash(listObjects[visibleItemIndex].properties, selected);
					UiStatic itemElement = null;
					// is cached?
					if(itemUiCache.ContainsKey(hash)) {
						itemElement = itemUiCache[hash];
						itemUiCacheAging.Remove(itemElement);
						itemUiCacheAging.Insert(0, itemElement);
					} else {
						// resize cache
						if(itemUiCacheAging.Count > VISIBLE_CACHE_MAXITEMS) {
							itemElement = (UiStatic)itemUiCacheAging[ (itemUiCacheAging.Count - 1)];
							string delHash = itemUiElementHashMap[itemElement];
							itemUiCache.Remove(delHash);
							itemUiElementHashMap.Remove(itemElement);
							itemUiCacheAging.RemoveAt(itemUiCacheAging.Count - 1);
							itemElement.Args = listObjects[visibleItemIndex].properties;
						} else {
							itemElement= new UiStatic(itemElementName, listObjects[visibleItemIndex].properties, skinHelper);
						}
						itemUiCache[hash] = itemElement;
						itemUiCacheAging.Remove(itemElement);
						itemUiCacheAging.Insert(0, itemElement);
						itemUiElementHashMap[itemElement] = hash;
					}
					if(itemElement != null) {
						// move into visiblespace
						float hiddenWidth = itemElement.Location.Width + 1;
						// Covers are spaced one width plus 1 apart so that slot visibleItems/2 is
						// centred on x = 50. Example: width 10 and 7 slots give a step of 11 and
						// startX = 45 - 33 = 12, so slot 3 starts at 45.
						float startX = 50 - (itemElement.Location.Width/2);
						startX -= hiddenWidth*(visibleItems/2);
						itemElement.Location = new RectangleF(startX+(count*hiddenWidth), itemElement.Location.Y, itemElement.Location.Width, itemElement.Location.Height);
						if(animationEnabled & animating) {
							if(animationDirection == AnimationDirection.RIGHT) {
								// Offset grows linearly from 0 to one full step over
								// animationDurationMS; at 75 ms of 150 it is half a step. Moving
								// right shifts the covers left.
								itemElement.Location = new RectangleF(startX+(count*hiddenWidth) - (float)((hiddenWidth/animationDurationMS) * animationProgress.TotalMilliseconds), itemElement.Location.Y, itemElement.Location.Width, itemElement.Location.Height);
							} else if(animationDirection == AnimationDirection.LEFT) {
								itemElement.Location = new RectangleF(startX+(count*hiddenWidth) + (float)((hiddenWidth/animationDurationMS) * animationProgress.TotalMilliseconds), itemElement.Location.Y, itemElement.Location.Width, itemElement.Location.Height);
							}
							// center of the cover
							float newIndex = itemElement.Location.X + itemElement.Location.Width/2;
							//update transparency
							itemElement.Alpha = (uint)(255 - (Math.Abs(newIndex - 50) * 5));
							// A distance over 51 makes the value negative; results above 1000 from
							// that cast are cleared to 0.
							if(itemElement.Alpha > 1000) itemElement.Alpha = 0;
						}
						// update things only if we're not animating
						if(!animating || !animationEnabled) {
							selectedItemIndex = (int)nextSelectedItemIndex;
							CheckForSelectionChanged();
							// move into visiblespace
							itemElement.Location = new RectangleF(startX+(count*hiddenWidth), itemElement.Location.Y, itemElement.Location.Width, itemElement.Location.Height);
							// center of the cover
							float newIndex = itemElement.Location.X + itemElement.Location.Width/2;
							//update transparency
							itemElement.Alpha = (uint)(255 - (Math.Abs(newIndex - 50) * 5));
							if(itemElement.Alpha > 1000) itemElement.Alpha = 0;
						}

						// add names for dynamic update
						itemElement.ElementName = "ui-list-item:"+hash;
						uiElements.AddRange(itemElement.GetRenderList());
						// Keyed by the final on-screen rectangle, which OnClick and OnDblClick
						// then test against.
						clickableItems[itemElement.Location] = (int)visibleItemIndex;
						visibleListItems.Add((int)visibleItemIndex);
					}
				}
				visibleItemIndex ++;
				// Stops once the row runs past the last list item.
				if(visibleItemIndex >= listObjects.Count) {
					break;
				}
			}
			uiElements.AddRange(metadataElement.GetRenderList());
			// replay key input queued during the animation
			if((!animating && queuedKey != null) || (!animationEnabled && queuedKey != null)) {
				this.OnKeyDown(queuedKey);
				queuedKey = null;
			}
			return uiElements;
		}
		#endregion
		#endregion
	}
}
