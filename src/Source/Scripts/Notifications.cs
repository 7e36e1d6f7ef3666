/*
 * Shows up to ten stacked on-screen notifications, each a clickable button with typewriter-style
 * text. PushBlue and PushRed load the GUI styles on first use and put a new NotificationMessage in
 * the first free slot; if all slots are full, the message is dropped. Each frame, Update advances
 * every message, removes dismissed ones and shifts later messages one slot down so they slide into
 * the gap. OnGUI draws each live message with the blue or red button style. Awake must run before
 * any push, because pushes go through the static instance.
 */
using UnityEngine;

public class Notifications : MonoSingleton
{
	/// <summary>
	/// One notification driven by a state machine that runs appear, visible, disappear, then
	/// invisible; the owner calls Update every frame and OnGUI in GUI passes, and discards the
	/// message once IsDismissed becomes true.
	/// </summary>
	public class NotificationMessage
	{
		#region private and protected members

		private const float AnimationDuration = 0.4f;
		private const float RectMovementSpeed = 200f;
		/// <summary>
		/// Starts at 15 seconds and grows while the message slides, so time spent moving does not
		/// shorten its visible time.
		/// </summary>
		private float timeVisible = NotificationOnScreenDuration;
		private float scaleProgress = 1f;
		private Rect myRect;
		protected string myText;
		private Rect buttonRect;
		private Rect textRect;
		private bool isBlue;
		private Rect initialRect;
		private Rect targetRect;
		public static GUISkin Skin;
		private StateMachine sm;
		private float alphaProgress;
		protected bool visible;
        protected bool isDismissed;
		protected bool whiteCoverVisible;
		protected bool isActive;
        private Visualization contextVisualization;

        // Informative text
        private int numChars;
        /// <summary>
        /// Typewriter state: numChars characters of myText have been appended to cachedText, and
        /// the next one is due when Time.time passes timeNextChar.
        /// </summary>
        private float timeNextChar;
        private bool caretVisible;
        private string cachedText;

        #endregion private and protected members

        #region constructor

        public NotificationMessage( Rect rect, bool isBlue, string text, Visualization visualization)
		{
			// All three rects start equal, so Update sees no motion until SetNewRect changes
			// targetRect.
			myRect = targetRect = initialRect = rect;
			myText = text;
			this.isBlue = isBlue;
			sm = new StateMachine( new StateMachine.State( state_appear ) );
            isDismissed = false;

            numChars = 0;
            // The first character appears 0.2 s after creation.
            timeNextChar = Time.time + 0.2f;
            cachedText = string.Empty;
            contextVisualization = visualization;
		}

        #endregion constructor

        #region public members

        #region Properties

        protected Rect DesiredRect { get { return myRect; } }

        /// <summary>
		/// Returns the dismissed status value of the message.
		/// </summary>
		public bool IsDismissed { get { return !visible && !whiteCoverVisible && isDismissed; } }

		/// <summary>
		/// Returns the blue status value of the message.
		/// </summary>
		public bool IsBlue { get { return isBlue; } }

		#endregion Properties

		/// <summary>
		/// Starts the fade-out at once, whatever state is active.
		/// </summary>
		private void Dismiss()
		{
			sm.SwitchState( new StateMachine.State( state_disappear ) );
		}

		#region state machine

		private void state_invisible()
		{
			// Entering this final state sets the flags that make IsDismissed true, so the owner
			// drops the message on its next Update.
			if( sm.EnterState )
			{
                isDismissed = true;
				visible = false;
				whiteCoverVisible = false;
			}
		}

		private void state_appear()
		{
			if( sm.EnterState )
			{
				visible = true;
				whiteCoverVisible = true;
			}
			// With the 0.4 s duration, width scale is 1-(0.4-t)/0.2: at t=0.2 it is 0, clamped to
			// 0.01; at t=0.3 it is 0.5. So the width stays collapsed for the first half and grows
			// in the second, while alpha rises linearly (t=0.1 gives 0.25).
			scaleProgress = Mathf.Clamp( 1f - ( AnimationDuration - sm.TimeInState ) / AnimationDuration * 2f, 0.01f, 1f );
			alphaProgress = Mathf.Clamp01( 1f - ( AnimationDuration - sm.TimeInState ) / AnimationDuration );

			if( sm.TimeInState > AnimationDuration )
			{
				alphaProgress = scaleProgress = 1f;
				sm.SwitchState( new StateMachine.State( state_visible ) );
			}
		}

		private void state_disappear()
		{
			if( sm.EnterState )
			{
				visible = true;
				whiteCoverVisible = true;
			}
			// Mirror of appear: scale is (0.4-t)/0.2, so at t=0.2 it is still 1 and at t=0.3 it is
			// 0.5. The width holds for the first half, then shrinks while alpha falls linearly.
			scaleProgress = Mathf.Clamp( ( AnimationDuration - sm.TimeInState ) / AnimationDuration * 2f, 0.01f, 1f );
			alphaProgress = Mathf.Clamp01( ( AnimationDuration - sm.TimeInState ) / AnimationDuration );

			if( sm.TimeInState > AnimationDuration )
			{
				alphaProgress = scaleProgress = 0f;
				sm.SwitchState( new StateMachine.State( state_invisible ) );
			}
		}

		private void state_visible()
		{
			if( sm.EnterState )
			{
				whiteCoverVisible = false;
				visible = true;
                isActive = true;
            }

			// After timeVisible seconds the message fades out by itself; a click can end it
			// earlier through Dismiss.
			if( sm.TimeInState > timeVisible ) sm.SwitchState( new StateMachine.State( state_disappear ) );
			if( sm.ExitState ) isActive = false;
		}

		#endregion state machine

		public void Update()
		{
			sm.Update();
			
			if( targetRect != myRect)
			{
				// The ratio is +1 or -1 (the slide direction), so y moves 200 px per second.
				// Moving one slot (35 px) takes about 0.175 s. x and size are kept from
				// initialRect.
				myRect = new Rect(initialRect.x, myRect.y + ( targetRect.y - initialRect.y) / Mathf.Abs(targetRect.y - initialRect.y) * RectMovementSpeed * Time.deltaTime, initialRect.width, initialRect.height);
				// Only overshoot toward larger y is caught, which is the direction compaction
				// moves messages (slot i+1 to slot i).
				if(myRect.y > targetRect.y)
				{
					myRect = targetRect;
				}
				if(visible)
				{
					timeVisible += Time.deltaTime;
				}
			}
		}

		public void OnGUI( GUIStyle buttonStyle, GUIStyle labelStyle, GUIStyle coverStyle )
		{
			GUI.depth = 700;
			// The pivot uses buttonRect as set by the previous OnGUI call, because it is
			// reassigned only on the next line. Scaling is horizontal only and anchored at the
			// left edge.
			GUIUtility.ScaleAroundPivot( new Vector2( scaleProgress, 1f ), new Vector2( buttonRect.x, buttonRect.center.y ) );
			buttonRect = myRect;
			// The text area is inset 10 px on the left and narrowed by the rect height, which
			// leaves a square at the right end.
			textRect = new Rect( myRect.x + 10f, myRect.y, myRect.width - myRect.height, myRect.height );

			if( visible )
			{
				GUI.color = Color.white;
                // A click moves the camera to the context visualization and dismisses the message,
                // but only when no tactical view windows are open.
                if (GUI.Button(buttonRect, string.Empty, buttonStyle) && !GalaxyAtWarTacticalView.isOpenWindows() )
                {
                    GalaxyAtWarTacticalView.MoveCameraToPosition(contextVisualization.transform.position, true);
                    Dismiss();
                }
				// The cover goes from opaque white at alphaProgress 0 to transparent at 1, so it
				// clears while the message appears and whitens it while it disappears.
				GUI.color = Color.Lerp( Color.white, new Color( 1f, 1f, 1f, 0f ), alphaProgress );
				if( whiteCoverVisible ) GUI.Box( buttonRect, string.Empty, coverStyle );

            }

			// Resets the scale so the text below is drawn unscaled; its alpha follows
			// scaleProgress instead.
			GUI.matrix = Matrix4x4.identity;
			Color textColor = Color.Lerp( new Color( 1f, 1f, 1f, 0f ), Color.white, scaleProgress );

            // Time of chars. 
            if (Time.time > timeNextChar && numChars < myText.Length )
            {
                cachedText += myText[numChars];
                numChars++;
                if (numChars < myText.Length)
                {
                    // Each character takes 0.05 s. The upcoming character adds delay: a space adds
                    // 0.05 s more, and a newline adds 0.5 s.
                    timeNextChar += 0.05f;
                    if (myText[numChars] == ' ') timeNextChar += 0.05f;
                    if (myText[numChars] == '\n') 
                    { 
                        timeNextChar += 0.5f;
                        // Check if next text fits. If not, remove the fist line of the cached text
                        if(labelStyle.CalcSize(new GUIContent(cachedText)).y > this.DesiredRect.height)
                        {
                            // The text revealed so far is taller than the rect, so the oldest line
                            // is dropped to scroll it up.
                            cachedText = cachedText.Substring(cachedText.IndexOf('\n') + 1);
                        }
                    }

                }
            }
                
            // The caret toggles on the Layout event of frames whose frame count is a multiple of
            // 15, so it blinks about every 15 frames.
            if (Event.current.type == EventType.Layout && Time.frameCount % NotificationOnScreenDuration == 0 )
            {
                caretVisible = !caretVisible;
            }

            string text = cachedText + (caretVisible ? "_": string.Empty);
			Utilities.PrintOutlineString( textRect, text, textColor, labelStyle );

        }

		public void SetNewRect(Rect newRect)
		{
            targetRect = newRect;
            // The slide restarts from the current position, even if a previous slide is still
            // under way.
            initialRect = myRect;
		}

		#endregion public members

	}

	#region private and protected members

	/// <summary>
	/// Used both as seconds on screen and as the caret blink period in frames.
	/// </summary>
	private const int NotificationOnScreenDuration = 15;
	private const int NotificationHeight = 35;
	private const int NotificationSlots = 10;
	private static Notifications instance;
	private NotificationMessage[] notifications = new NotificationMessage[ NotificationSlots ];
	private Rect[] notificationSlots = new Rect[ NotificationSlots ];
	private GUIStyle notificationBlueButtonStyle;
	private GUIStyle notificationRedButtonStyle;
	private GUIStyle notificationLabelStyle;
	private GUIStyle notificationCoverStyle;

	#endregion private and protected members


	#region constructor

	private void Awake()
	{
		instance = this;

        for( int i = 0; i < notificationSlots.Length; i++ )
        {
            // Slot 0 is lowest, at Screen.height-235. Each higher index is 35 px further up, so
            // slot 9 is at Screen.height-550. The values are computed once, here.
            notificationSlots[i] = new Rect( 0f, Screen.height - 200 - (i + 1) * NotificationHeight, 250, 35 );
        }
    }

	#endregion constructor

	#region public members

	#region MonoBehaviour API

	void Update()
	{
		for( int i = 0; i < notifications.Length; i++ )
		{
			if( notifications[ i ] != null )
			{
				notifications[ i ].Update();
				if( notifications[ i ].IsDismissed ) notifications[ i ] = null;
			}
		}

		// One forward pass moves each message down by at most one slot per frame. A larger gap
		// closes over several frames, and each move restarts that message's slide.
		for( int i = 0; i < notifications.Length - 1; i++ )
		{
			if( notifications[ i ] == null && notifications[ i + 1 ] != null )
			{
				notifications[ i ] = notifications[ i + 1 ];
				notifications[ i + 1 ] = null;
				notifications[ i ].SetNewRect( notificationSlots[ i ] );
			}
		}
	}

	void OnGUI()
	{
		for( int i = 0; i < notifications.Length; i++ )
		{
            if (notifications[i] != null)
            {
                // The styles are read through instance, where the first push stored them.
                notifications[i].OnGUI(notifications[i].IsBlue ? instance.notificationBlueButtonStyle : instance.notificationRedButtonStyle, instance.notificationLabelStyle, instance.notificationCoverStyle);
            }
		}
	}

	#endregion MonoBehaviour API
	
	private int getFreeNotificationSlotIndex()
	{
		for( int i = 0; i < notifications.Length; i++ )
		{
			if( notifications[ i ] == null ) return i;
		}
		// -1 means all ten slots are taken; callers then drop the new message.
		return -1;
	}

	public static void PushBlue( string text, Visualization context )
	{
		// All four styles are loaded on the first push of either color, so OnGUI has them
		// whichever color comes first.
		if( instance.notificationBlueButtonStyle == null ) instance.notificationBlueButtonStyle = GalaxyAtWarVisualizator.Skin.GetStyle( "Notifications: Blue Button" );
		if( instance.notificationRedButtonStyle == null ) instance.notificationRedButtonStyle = GalaxyAtWarVisualizator.Skin.GetStyle( "Notifications: Red Button" );
		if( instance.notificationLabelStyle == null ) instance.notificationLabelStyle = GalaxyAtWarVisualizator.Skin.GetStyle( "Notifications: Label" );
		if( instance.notificationCoverStyle == null ) instance.notificationCoverStyle = GalaxyAtWarVisualizator.Skin.GetStyle( "Notifications: Cover" );

        int index = instance.getFreeNotificationSlotIndex();
        if (index != -1) instance.notifications[index] =
            new NotificationMessage( instance.notificationSlots[index], true, text, context);
    }
	
	public static void PushRed( string text, Visualization context )
	{
        if (instance.notificationBlueButtonStyle == null) instance.notificationBlueButtonStyle = GalaxyAtWarVisualizator.Skin.GetStyle("Notifications: Blue Button");
        if (instance.notificationRedButtonStyle == null) instance.notificationRedButtonStyle = GalaxyAtWarVisualizator.Skin.GetStyle("Notifications: Red Button");
        if (instance.notificationLabelStyle == null) instance.notificationLabelStyle = GalaxyAtWarVisualizator.Skin.GetStyle("Notifications: Label");
        if (instance.notificationCoverStyle == null) instance.notificationCoverStyle = GalaxyAtWarVisualizator.Skin.GetStyle("Notifications: Cover");

        int index = instance.getFreeNotificationSlotIndex();
        if (index != -1) instance.notifications[index] =
            new NotificationMessage( instance.notificationSlots[index], false, text, context);
            
        // The sound plays even when no slot was free and the message was dropped.
        SoundsManager.TriggerOneShotEvent("GUI:NotificationRed");
    }
	
	public override void ReleaseInstance()
	{
		// Clears the static reference set in Awake.
		instance = null;
	}

	#endregion public members
}
