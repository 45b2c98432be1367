/*
 * Turns touch drags and scroll-wheel input into a one-axis scroll offset. Update lets a touch
 * pressed inside scrollerRect own the scroll, adds each frame's finger travel to scrollOffset and
 * filters a velocity from it. After release, updateScrollInfo coasts on that velocity, allows up
 * to 100 units of overscroll past 0 or maxScrollOffset and springs it back, and sizes the bar that
 * DrawScrollBar paints. RegisterScrollRect and SetMaxScrollOffset supply the area, axis and range.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input.Touch;
using Salad;

namespace Salad {
    public class ScrollSaladGameComponent : SaladGameComponent {

        /// <summary>
        /// Share of the overscroll the spring in updateScrollInfo removes each frame.
        /// </summary>
        protected const float SCROLL_SPRING = 0.25f;
        protected const float SCROLL_VEL_DECAY = 0.95f;
        /// <summary>
        /// Weight of the newest drag-speed sample in the velocity average.
        /// </summary>
        protected const float VELOCITY_FILTER = 0.5f;

        /// <summary>
        /// Overscroll limit: the offset is hard-clamped to 100 below 0 and 100 above
        /// maxScrollOffset.
        /// </summary>
        protected const int MIN_SCROLL = -100;
        protected const int MIN_SCROLL_BAR_HEIGHT = 60;
        protected const int SCROLL_BAR_WIDTH = 10;

        protected Rectangle scrollerRect;
        /// <summary>
        /// Owning touch id, or -1 when no touch owns the scroll.
        /// </summary>
        protected int scrollTouchId;
        protected bool isScrolling;
        protected bool isVerticalScroll;

        protected float scrollOffset;
        protected float maxScrollOffset;
        protected float scrollVel;
        /// <summary>
        /// Signed travel of the current drag, reset by each press inside the area.
        /// </summary>
        protected float scrollMoved;
        protected float scrollBarLength;

        // Instantiates the class.
        public ScrollSaladGameComponent( SaladGame game )
            : base( game ) {
        }

        protected void RegisterScrollRect( Rectangle rect, bool isVertical ) {
            scrollerRect = rect;
            isVerticalScroll = isVertical;
        }

        protected void SetMaxScrollOffset( int maxScrollOffset ) {
            this.maxScrollOffset = maxScrollOffset;
        }

        protected float GetScrollOffset() {
            return scrollOffset;
        }

        protected override void  OnVisibleChanged( object sender, EventArgs args ) {
            base.OnVisibleChanged( sender, args );
            // Each visibility change restarts at offset 0, at rest, with no owning touch.
            scrollOffset = scrollVel = 0;
            scrollTouchId = -1;
        }

        // Updates the scroller by detecting where touches are, and if a touch
        // is inside the scrollers bounding rectangle, then it starts scrolling.
        // Also checks the scroll wheel.
        public override void Update( GameTime gameTime ) {
            base.Update( gameTime );
            TouchCollection touches = GetTrueTouchState();
            if ( touches.Count > 0 ) {
                for ( int i = 0; i < touches.Count; i++ ) {
                    TouchLocation location = touches[i];
                    if ( location.State == TouchLocationState.Pressed ) {
                        // A press inside the area takes ownership, replacing any earlier owner.
                        if ( scrollerRect.Contains( ( int )location.Position.X,
                            ( int )location.Position.Y ) ) {
                            scrollTouchId = location.Id;
                            isScrolling = true;
                            scrollMoved = 0;
                        }
                    } else if ( location.State == TouchLocationState.Moved ) {
                        TouchLocation prevLoc;
                        // Only the owner scrolls, and only when its previous position is known,
                        // since the step is measured from it.
                        if ( isScrolling && location.Id == scrollTouchId
                          && location.TryGetPreviousLocation( out prevLoc ) ) {
                            // Positive when the finger moves up (or left, for a horizontal
                            // scroller), increasing the offset so content scrolls down.
                            float amt = isVerticalScroll ? prevLoc.Position.Y - location.Position.Y
                                : prevLoc.Position.X - location.Position.X;

                            // Exponential filter the scroller velocity.
                            scrollVel += VELOCITY_FILTER
                                * ( amt / ( float )gameTime.ElapsedGameTime.TotalSeconds
                                - scrollVel );

                            // The offset tracks the finger directly, and the velocity matters only
                            // after release. Example: a move of 10 units in 1/30 s samples 300
                            // units/s, so a velocity of 0 becomes 0.5 * 300 = 150.
                            scrollOffset += amt;
                            scrollMoved += amt;
                        }
                    } else if ( location.State == TouchLocationState.Released ) {
                        if ( location.Id == scrollTouchId ) {
                            isScrolling = false;
                            scrollTouchId = -1;
                        }
                    }
                }
            } else {
                isScrolling = false;
                scrollTouchId = -1;
            }

            // A positive wheel delta moves the offset toward 0.
            scrollOffset -= saladGame.GetScrollWheelDelta();
            updateScrollInfo( gameTime );
        }

        // Updates the scrolling offsets velocity, limiting it
        // within the min and max offsets, and updates the
        // scroll bar that is drawn.
        protected void updateScrollInfo( GameTime gameTime ) {
            if ( !isScrolling ) {
                // Example: a velocity of 300 at 1/30 s moves the offset 10 units, then decays to
                // 285.
                scrollOffset += scrollVel * ( float ) gameTime.ElapsedGameTime.TotalSeconds;
                scrollVel *= SCROLL_VEL_DECAY;
            }

            // If the values go over the max/min scrolling values, get
            // them back within them.
            if ( scrollOffset < MIN_SCROLL )
                scrollOffset = MIN_SCROLL;
            if ( scrollOffset > maxScrollOffset - MIN_SCROLL )
                scrollOffset = maxScrollOffset - MIN_SCROLL;

            // "Pull" the screen back to sensical values if we've gone past the
            // minimum or maximum scroll offset.
            if ( scrollOffset < 0 ) {
                // The spring replaces the velocity, so at a steady frame time one coasting step
                // removes a quarter of the overshoot: an offset of -40 goes to -30, then to -22.5.
                scrollVel = -( SCROLL_SPRING / ( float )gameTime.ElapsedGameTime.TotalSeconds )
                    * scrollOffset;
            } else if ( scrollOffset > maxScrollOffset ) {
                scrollVel = -( SCROLL_SPRING / ( float )gameTime.ElapsedGameTime.TotalSeconds )
                    * ( scrollOffset - maxScrollOffset );
            }

            // The bar length is the visible share of the content, clamped to 0.2..1, times the
            // axis length minus 120. Example: height 600 and maximum 1800 give 600/2400 = 0.25, so
            // 0.25 * 480 = 120.
            if ( isVerticalScroll ) {
                scrollBarLength = MathHelper.Clamp( scrollerRect.Height
                    / ( maxScrollOffset + scrollerRect.Height ), 0.2f, 1f )
                    * ( scrollerRect.Height - 120 );
            }
            else {
                scrollBarLength = MathHelper.Clamp( scrollerRect.Width
                    / ( maxScrollOffset + scrollerRect.Width ), 0.2f, 1f )
                    * ( scrollerRect.Width - 120 );
            }
        }

        protected void DrawScrollBar( Color color ) {
            if ( isVerticalScroll ) {
            // The offset is clamped to 0..maximum so overscroll doesn't move the bar. It is
            // divided by at least 1, so a maximum of 0 puts the bar at the start, and + 0.5f
            // rounds on the cast.
            saladGame.Util.DrawRectangle( batch,
                new Rectangle ( scrollerRect.X + scrollerRect.Width - SCROLL_BAR_WIDTH * 2,
                ( int )( scrollerRect.Y + SCROLL_BAR_WIDTH + MathHelper.Clamp( scrollOffset, 0,
                maxScrollOffset ) / Math.Max( 1, maxScrollOffset ) * ( scrollerRect.Height
                 - scrollBarLength - SCROLL_BAR_WIDTH * 2 ) + 0.5f ),
                    SCROLL_BAR_WIDTH,
                    ( int )( scrollBarLength + 0.5f ) ), color );
            } else {
                // The horizontal bar sits 20 up from the bottom edge and travels across Width -
                // length - 120, starting 60 from the left.
                saladGame.Util.DrawRectangle( batch,
                    new Rectangle ( ( int )( scrollerRect.X + MIN_SCROLL_BAR_HEIGHT +
                    MathHelper.Clamp( scrollOffset, 0,
                    maxScrollOffset ) / Math.Max( 1, maxScrollOffset ) * ( scrollerRect.Width
                     - scrollBarLength - MIN_SCROLL_BAR_HEIGHT * 2 ) + 0.5f ),
                        scrollerRect.Y + scrollerRect.Height - SCROLL_BAR_WIDTH * 2,
                        ( int )( scrollBarLength + 0.5f ),
                        SCROLL_BAR_WIDTH ), color );
            }
        }

    }
}
