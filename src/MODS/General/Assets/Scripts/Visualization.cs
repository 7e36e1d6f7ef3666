/*
 * Base class for pooled visual objects, kept in static per-type registries keyed by each object's
 * runtime type. InitializeTypes pre-creates an empty list for every public subclass in the calling
 * assembly. SetId adds an instance to its type's list, resets its state, then runs three virtual
 * setup hooks in a fixed order. Update renders only while the object is acquired from the recycler
 * and global rendering is on. Selecting an object creates an on-screen outline line, and
 * deselecting it destroys that line.
 */
#pragma warning disable 1591

using System;
using System.Collections.Generic;
using Vectrosity;

public class Visualization : RecyclableObject {
	protected int objectId;
	
	protected float selectionChangeTime;
	protected UnityEngine.Rect selectionRect;
	protected float selectionRectHeight;
	protected bool selectionRectModified;
	
	protected bool visible;
	public int ObjectId {
		get { return objectId; }
	}
	public bool IsVisible {
		get { return visible; }
	}
	public UnityEngine.Rect SelectionRect {
		get { return selectionRect; }
	}
	protected bool isSelected;
	
	protected UnityEngine.Camera myCamera;
	protected VectorLine selectionLine;
	
	
	
	// visualization collection
	private static Dictionary<Type, List<Visualization>> collections = new Dictionary<Type, List<Visualization>>();


	/// <summary>
	/// Uses Dictionary.Add, so a second call throws ArgumentException on the first duplicate type.
	/// </summary>
	public static void InitializeTypes() {
		System.Reflection.Assembly assembly = System.Reflection.Assembly.GetCallingAssembly();
		System.Type[] types = assembly.GetTypes();
		foreach(System.Type type in types) {
			if (type.IsClass && type.IsPublic) {
				if (type.IsSubclassOf(typeof(Visualization))) {
					collections.Add(type, new List<Visualization>());
				}
			}
		}
	}
	/// <summary>
	/// Empties each list but keeps every type key, so later SetId calls still find their lists.
	/// </summary>
	public static void Cleanup() {
		foreach (KeyValuePair<Type, List<Visualization>> entry in collections) {
			entry.Value.Clear();
		}
	}
	/// <summary>
	/// T must be the exact runtime type the instance registered under. Passing a base type will not
	/// match derived instances.
	/// </summary>
	public static Visualization GetById<T>(int id) {
		Type type = typeof(T);
		// If T has no list, the indexer throws KeyNotFoundException; it does not return null.
		List<Visualization> list = collections[type];
		if (list != null) {
			Visualization r = list.Find((Visualization element) => {
				return element.ObjectId == id;
			});
			return r;
		} else {
			return null;
		}
	}
	public static void DeleteById<T>(int id) {
		Type type = typeof(T);
		List<Visualization> list = collections[type];
		if (list != null) {
			// Removes every entry with this id, duplicates included.
			list.RemoveAll((Visualization element) => {
				return element.ObjectId == id;
			});
		}
	}
	public void SetId(int id) {
		if (!collections.ContainsKey( GetType() )) {
			collections.Add( GetType(), new List<Visualization>());
		}
		// Each call appends this instance again, even if it is already listed.
		collections[ GetType() ].Add( this );
		
		this.objectId = id;
		
		this.selectionChangeTime = 0.0f;
		
		this.visible = false;
		this.isSelected = false;
		
		// The hooks run after the reset, so they see visible and isSelected as false.
		OnInitiallySynced();
		SetupVisibility();
		SetupPosition();
	}
	public static void GetAllByType<T>(ref List<Visualization> list) {
		Type type = typeof(T);
		// Hands out the registry's own list, so changes the caller makes to it change the
		// registry.
		list = collections[type];
	}
	
	
	
	
	
	// render switch
	private static bool renderingAllowed = true;
	public static void AllowRendering(bool block) {
		// Passing true enables rendering; passing false stops Render calls on all instances.
		renderingAllowed = block;
	}
	
	protected virtual void OnInitiallySynced() {}
	
	protected virtual void SetupVisibility() {}
	protected virtual void SetupPosition() {}
	
	protected void Update() {
		if (acquiredByRecycler) {
			if (renderingAllowed) {
				Render();
			}
		}
	}
	protected virtual void Render() {}
	
	









	
	
	// VISIBILITY START
	public virtual void BecomeFogOfWarVisible() {
		visible = true;
	}
	public virtual void BecomeFogOfWarInvisible() {
		visible = false;
		// Also drops the object from the selection when it becomes hidden.
		GalaxyAtWarTacticalView.DeselectOne(this);
	}
	// VISIBILITY END
	
	
	
	// MOUSE START
	public virtual void HandleRMB() {}
	
	public virtual void HandleHoverOn() {}
	public virtual void HandleHoverOff() {}
	
	public virtual void HandleFocusGain() {}
	public virtual void HandleFocusLost() {}
	
	public virtual void HandleHilightGain() {}
	public virtual void HandleHilightLost() {}
	
	// MOUSE END
	
	
	
	
	// SELECTION START
	public virtual bool HandleSelected() {
		this.selectionChangeTime = UnityEngine.Time.time;
		this.isSelected = true;
		
		// Creates a four-point line with all points at zero.
		selectionLine = new VectorLine("line", new UnityEngine.Vector2[4], GalaxyAtWarVisualizator.Instance.uiLineMaterial, 1.0f);
		selectionLine.Draw();
		return true;
	}
	public virtual void HandleDeselected() {
		this.selectionChangeTime = UnityEngine.Time.time;
		this.isSelected = false;
		
		this.selectionRectModified = false;
		this.selectionRectHeight = 0.0f;
		// Passing by ref lets Destroy clear the field.
		VectorLine.Destroy(ref selectionLine);
	}
	
	public virtual void GUI_DrawSelected(bool enabled) {}
	
	public void MoveSelectionPopup(UnityEngine.Vector3 offset) {
		selectionRect.x += offset.x;
		// Only x and y are used. The flag records that the popup was moved.
		selectionRect.y += offset.y;
		this.selectionRectModified = true;
	}
	public bool IsInsideFloatingPopup(UnityEngine.Vector2 position) {
		// Hidden objects never report a hit.
		return visible && selectionRect.Contains(position);
	}	
	// SELECTION END
}
