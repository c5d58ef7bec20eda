/*
 * Builds and animates a drum kit under this object, keeping one GameObject per drum id in
 * m_id_to_go. A rebuild opens with BeginDrumkit, which adds the sticks and feet once and clears
 * the old drums. AddHandDrum, AddFootDrum and AddHandAndFootDrum then instantiate a prefab per id,
 * and EndDrumkit does the id-list and bell-to-ride work that the adds skipped. At run time
 * MoveSticks and MoveFeet pose the limbs, and the Hit and Choke methods pass impulses to the
 * DrumHead and Cymbal components under each drum. Much of the logic keys on object names of the
 * form type, underscore, id, tested with StartsWith for prefixes such as RIDE_BELL, KICK_SLAVE and
 * HIHATS.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.XR;

public class Drumkit : BaseDrumkit
{
	/// <summary>
	/// Reference point for rack tom pivots in UpdateCymbals: each pivot lies along the direction
	/// from this transform to the tom.
	/// </summary>
	public Transform m_throne;

	/// <summary>
	/// Given to both StickTrail objects made in AddSticks; nothing uses it when XR is enabled,
	/// because no trails are created then.
	/// </summary>
	public Material m_stick_trail_material;

	// prefabs
	[Header("Prefabs")]
	public GameObject m_left_stick_prefab;
	public GameObject m_right_stick_prefab;
	/// <summary>
	/// One foot prefab serves both feet; AddFeet mirrors the left copy by negating its x scale.
	/// </summary>
	public GameObject m_foot_prefab;
	public GameObject m_character_prefab;

	public GameObject m_kick_prefab;
	/// <summary>
	/// Used for a kick added while exactly one kick object already exists; AddFootDrum links its
	/// pedal to that kick's beater.
	/// </summary>
	public GameObject m_kick_slave_prefab;
	public GameObject m_snare_prefab;
	public GameObject m_rack_tom_8in_prefab;
	public GameObject m_rack_tom_10in_prefab;
	public GameObject m_rack_tom_12in_prefab;
	public GameObject m_floor_tom_14in_prefab;
	public GameObject m_floor_tom_16in_prefab;
	public GameObject m_hihats_14in_prefab;
	public GameObject m_crash_17in_prefab;
	public GameObject m_perforated_crash_16in_prefab;	
	public GameObject m_splash_10in_prefab;
	public GameObject m_ride_20in_prefab;
	public GameObject m_china_16in_prefab;
	public GameObject m_stack_prefab;
	public GameObject m_cowbell_prefab;

	/// <summary>
	/// Fallback for every hand DrumType not listed in AddHandDrum's switch.
	/// </summary>
	public GameObject m_custom_hand_prefab;
	/// <summary>
	/// Used for non-kick foot drums and for a kick added when two kick objects already exist.
	/// </summary>
	public GameObject m_custom_foot_prefab;
	public GameObject m_custom_hand_and_foot_prefab;

	// instances
	GameObject m_left_stick;
	GameObject m_right_stick;

	/// <summary>
	/// The child named hand inside each stick prefab; both stay null unless both sticks have one,
	/// which turns off hand posing in UpdateStick and hand toggling in ShowLimbs.
	/// </summary>
	GameObject m_left_hand;
	GameObject m_right_hand;

	GameObject m_left_trail;
	GameObject m_right_trail;

	GameObject m_left_foot;
	GameObject m_right_foot;

	/// <summary>
	/// Last world positions the feet were placed at, written through ref by MoveFoot; left
	/// unchanged when a pedal lookup fails.
	/// </summary>
	Vector3 m_left_foot_pos;
	Vector3 m_right_foot_pos;

	GameObject m_character;
	/// <summary>
	/// Wanted visibility for hands and feet; MoveFoot reapplies it every time it reactivates a
	/// foot, so a hidden state survives that reactivation.
	/// </summary>
	bool m_show_limbs = true;

	/// <summary>
	/// The existing kick that a slave pedal is paired with; HitDrumLocal sends slave hits to this
	/// object.
	/// </summary>
	GameObject m_kick_master;

	/// <summary>
	/// True between BeginDrumkit and EndDrumkit, so each add skips rebuilding m_ids and EndDrumkit
	/// does it once.
	/// </summary>
	bool m_skip_update_ids;

	public void AddSticks()
	{
		// Both sticks are created together, so the left one answers for both and any later call
		// does nothing.
		if( m_left_stick != null )
			return;

		// add prefab
		m_left_stick = GameObject.Instantiate( m_left_stick_prefab );
		// worldPositionStays false keeps the prefab's own transform values as local values under
		// the kit.
		m_left_stick.transform.SetParent( this.gameObject.transform, false );
		m_left_stick.name = "Left_stick";

		m_right_stick = GameObject.Instantiate( m_right_stick_prefab );
		m_right_stick.transform.SetParent( this.gameObject.transform, false );
		m_right_stick.name = "Right_stick";

		// find hand transforms
		Transform left_hand_tf = m_left_stick.transform.Find( "hand" );
		Transform right_hand_tf = m_right_stick.transform.Find( "hand" );
		if( left_hand_tf != null && right_hand_tf != null )
		{
			m_left_hand = left_hand_tf.gameObject;
			m_right_hand = right_hand_tf.gameObject;
		}

		// no trails in vr
		if( !XRSettings.enabled )
		{
			// left trail
			m_left_trail = new GameObject();
			m_left_trail.name = "Left_stick_trail";
			// Trail objects are not parented to the kit; they only get the stick transform and the
			// material.
			m_left_trail.hideFlags = HideFlags.HideInHierarchy;

			StickTrail trail = m_left_trail.AddComponent<StickTrail>();
			trail.m_stick_transform = m_left_stick.transform;
			trail.m_material = m_stick_trail_material;

			// right trail
			m_right_trail = new GameObject();
			m_right_trail.name = "Right_stick_trail";
			m_right_trail.hideFlags = HideFlags.HideInHierarchy;

			StickTrail trail2 = m_right_trail.AddComponent<StickTrail>();
			trail2.m_stick_transform = m_right_stick.transform;
			trail2.m_material = m_stick_trail_material;
		}
	}

	/// <summary>
	/// Positions are in kit space because UpdateStick writes localPosition; the hand directions
	/// only turn the hand relative to its grip pose.
	/// </summary>
	public override void MoveSticks( Vector3 ls_pos, Vector3 ls_dir, Vector3 lh_dir, Vector3 rs_pos, Vector3 rs_dir, Vector3 rh_dir )
	{
		if( m_left_stick == null )
			return;

		UpdateStick( m_left_stick, m_left_hand, ls_pos, ls_dir, lh_dir );
		UpdateStick( m_right_stick, m_right_hand, rs_pos, rs_dir, rh_dir );
	}

	public void AddFeet()
	{
		if( m_left_foot != null )
			return;

		// add prefabs
		m_left_foot = GameObject.Instantiate( m_foot_prefab );
		m_left_foot.transform.SetParent( this.gameObject.transform, false );
		Vector3 left_scale = m_left_foot.transform.localScale;
		// Negating the x scale mirrors the shared foot mesh into a left foot.
		m_left_foot.transform.localScale = new Vector3( -left_scale.x, left_scale.y, left_scale.z );
		m_left_foot.name = "Left_foot";

		m_right_foot = GameObject.Instantiate( m_foot_prefab );
		m_right_foot.transform.SetParent( this.gameObject.transform, false );
		m_right_foot.name = "Right_foot";	
	}

	/// <summary>
	/// Places one foot on one of two pedals chosen by blend: below 0.5 picks the drum with id0,
	/// otherwise the one with id1, and y goes to that pedal's marker. For example blend 0.3 snaps
	/// to 0, so the foot takes pedal0's IK anchor pose exactly, and the Lerp calls act only as a
	/// selector. A missing drum hides the foot; a missing Pedal component leaves it visible but
	/// unmoved.
	/// </summary>
	void MoveFoot( GameObject foot, int id0, int id1, float blend, float y, ref Vector3 foot_pos )
	{
		GameObject go0, go1;
		if( !m_id_to_go.TryGetValue( id0, out go0 ) || !m_id_to_go.TryGetValue( id1, out go1 ) )
		{
			foot.SetActive( false );
			return;
		}

		// Reactivated once both ids resolve, but only while limbs are not hidden in favour of the
		// character.
		foot.SetActive( m_show_limbs );

		Pedal pedal0 = go0.GetComponentInChildren<Pedal>();
		Pedal pedal1 = go1.GetComponentInChildren<Pedal>();
		if( !pedal0 || !pedal1 )
			return;

		(blend < 0.5f ? pedal0 : pedal1).SetMarkerY( y );

		Transform ikanchor0 = pedal0.GetIkAnchor();
		Transform ikanchor1 = pedal1.GetIkAnchor();

		// update kick/hihat pedal feet
		blend = blend < 0.5f ? 0.0f : 1.0f;
		foot_pos = Vector3.Lerp( ikanchor0.position, ikanchor1.position, blend );
		Quaternion foot_rot = Quaternion.Lerp( ikanchor0.rotation, ikanchor1.rotation, blend );

		// The foot is a child of the kit, so the anchor's world pose is turned into kit space; the
		// rotation uses only the kit's world rotation.
		Vector3 local_foot_pos = this.gameObject.transform.InverseTransformPoint( foot_pos );
		Quaternion inv_world_rot = Quaternion.Inverse( this.gameObject.transform.rotation );
		Quaternion local_foot_rot = inv_world_rot * foot_rot;

		foot.transform.localPosition = local_foot_pos;
		foot.transform.localRotation = local_foot_rot;
	}

	public override void MoveFeet( int lid0, int lid1, float lt, float ly, int rid0, int rid1, float rt, float ry )
	{
		// AddFeet creates both feet together, so checking the left one covers both.
		if( m_left_foot == null )
			return;

		MoveFoot( m_left_foot, lid0, lid1, lt, ly, ref m_left_foot_pos );
		MoveFoot( m_right_foot, rid0, rid1, rt, ry, ref m_right_foot_pos );
	}

	/// <summary>
	/// On first creation Instantiate treats pos and rot as world values, then reparenting with
	/// worldPositionStays false makes them local, which matches what the update branch sets.
	/// </summary>
	public void AddCharacter( Vector3 pos, Quaternion rot, bool show = true )
	{
		if( m_character_prefab == null )
			return;

		if( m_character == null )
		{
			// add prefab
			m_character = GameObject.Instantiate( m_character_prefab, pos, rot );
			m_character.transform.SetParent( this.gameObject.transform, false );
			m_character.name = "Character";
		}
		else
		{
			// update position
			m_character.transform.localPosition = pos;
			m_character.transform.localRotation = rot;
		}

		// Showing the character hides the separate hands and feet, and hiding it shows them.
		ShowCharacter( show );
	}

	public void ShowCharacter( bool show )
	{
		if( m_character == null )
			return;

		m_character.SetActive( show );
		ShowLimbs( !show );
	}

	public void ShowLimbs( bool show )
	{
		// Stored so MoveFoot keeps honouring it when it reactivates feet.
		m_show_limbs = show;
		// The hands are set together in AddSticks, so the left one is checked for both.
		if( m_left_hand != null )
		{
			m_left_hand.SetActive( show );
			m_right_hand.SetActive( show );
		}

		if( m_left_foot != null )
		{
			m_left_foot.SetActive( show );
			m_right_foot.SetActive( show );
		}
	}

	/// <summary>
	/// Starts a rebuild: limbs are ensured, all drums are destroyed, ids are cleared and per-add id
	/// updates are suspended until EndDrumkit. Highlight state is reset without restoring
	/// materials, because the highlighted drum has just been destroyed.
	/// </summary>
	public override void BeginDrumkit( string a2s_name )
	{
		AddSticks();
		AddFeet();

		ClearDrums();
		m_ids.Clear();

		m_skip_update_ids = true;

		m_prev_id = -1;
		m_saved_mats.Clear();
	}

	public override void AddHandDrum( int id, DrumType type, Vector3 hand_pos, Quaternion hand_rot )
	{
		GameObject go;

		// special case for ride bell
		if( type == DrumType.RIDE_BELL )
		{
			// A ride bell has no mesh: an empty object only marks its position so
			// UpdateBellToRideMap can pair it with the nearest ride, and hits on it go to that
			// ride.
			go = new GameObject();
			go.transform.position = hand_pos;
			go.transform.rotation = hand_rot;
		}
		else
		{
			GameObject prefab;
			switch( type )
			{
				// Both snares and the cross stick share the snare prefab, just as CRASH1 and
				// CRASH3 share one and both splashes share one.
				case DrumType.SNARE1 : prefab = m_snare_prefab; break;
				case DrumType.SNARE2 : prefab = m_snare_prefab; break;
				case DrumType.CROSS_STICK : prefab = m_snare_prefab; break;
				case DrumType.RACK_TOM_8 : prefab = m_rack_tom_8in_prefab; break;
				case DrumType.RACK_TOM_10 : prefab = m_rack_tom_10in_prefab; break;
				case DrumType.RACK_TOM_12 : prefab = m_rack_tom_12in_prefab; break;
				case DrumType.FLOOR_TOM_14 : prefab = m_floor_tom_14in_prefab; break;
				case DrumType.FLOOR_TOM_16 : prefab = m_floor_tom_16in_prefab; break;
				case DrumType.HIHATS : prefab = m_hihats_14in_prefab; break;
				case DrumType.CRASH1 : prefab = m_crash_17in_prefab; break;
				case DrumType.CRASH2 : prefab = m_perforated_crash_16in_prefab; break;
				case DrumType.CRASH3 : prefab = m_crash_17in_prefab; break;
				case DrumType.SPLASH1 : prefab = m_splash_10in_prefab; break;
				case DrumType.SPLASH2 : prefab = m_splash_10in_prefab; break;
				case DrumType.RIDE : prefab = m_ride_20in_prefab; break;
				case DrumType.CHINA : prefab = m_china_16in_prefab; break;
				case DrumType.STACK : prefab = m_stack_prefab; break;
				case DrumType.COWBELL : prefab = m_cowbell_prefab; break;
				case DrumType.CUSTOM_HAND_AND_FOOT : prefab = m_custom_hand_and_foot_prefab; break;
				default : prefab = m_custom_hand_prefab; break;
			}

			// Instantiated with the pose as world values, then reparented with worldPositionStays
			// false so the same values become local to the kit.
			go = GameObject.Instantiate( prefab, hand_pos, hand_rot );
		}

		// rename object
		go.transform.SetParent( this.gameObject.transform, false );
		// For example RACK_TOM_10 with id 5 becomes RACK_TOM_10_5; the StartsWith tests elsewhere
		// and GetName depend on this form.
		go.name = type.ToString() + "_" + id.ToString();

		// add to map
		m_id_to_go[id] = go;

		// possibly updateids
		if( !m_skip_update_ids )
			UpdateIds();

		// update cymbals
		UpdateCymbals( go );
	}

	/// <summary>
	/// Picks the foot prefab by counting objects whose names start with KICK, slaves included. None
	/// gives the kick prefab, and one gives the slave prefab with that object recorded as
	/// m_kick_master. Two give the custom foot prefab, so a third kick after a master and slave
	/// becomes a custom pedal.
	/// </summary>
	public override void AddFootDrum( int id, DrumType type, Vector3 foot_pos, Quaternion foot_rot )
	{
		GameObject prefab = null;
		if (type == DrumType.KICK1 || type == DrumType.KICK2 ) // KICK SLAVE is not serialized
        {
			foreach( var item in m_id_to_go )
			{
				if( item.Value.name.StartsWith( "KICK" ) )
				{
					if( prefab != null )
					{
						prefab = m_custom_foot_prefab;
						break;
					}
					prefab = m_kick_slave_prefab;
					m_kick_master = item.Value;
				}
			}
			if (prefab == null)
            {
				prefab = m_kick_prefab;
			}
		}
		else
		{
			prefab = m_custom_foot_prefab;
		}

		// Same world-then-local step as in AddHandDrum, so the pose ends up as local values.
		GameObject go = GameObject.Instantiate( prefab, foot_pos, foot_rot );
		go.transform.SetParent( this.gameObject.transform, false );
		// A slave is named KICK_SLAVE_id, which RemoveDrum and HitDrumLocal test for with
		// StartsWith("KICK_SLAVE"), so renaming breaks slave handling.
		go.name = (prefab == m_kick_slave_prefab ? "KICK_SLAVE_" : type.ToString() + "_" ) + id.ToString();

		// add to map
		m_id_to_go[id] = go;

		// possibly updateids
		if( !m_skip_update_ids )
			UpdateIds();

		// fix kick pedal master linking
		if( prefab == m_kick_slave_prefab )
		{
			// SetBeaters receives the slave's own beater and the master kick's beater; nothing is
			// linked if either Pedal or the PedalAnim is missing.
			Pedal my_pedal = go.GetComponentInChildren<Pedal>();
			Pedal other_pedal = m_kick_master.GetComponentInChildren<Pedal>();
			if( my_pedal != null && other_pedal != null )
			{
				PedalAnim pedal_anim = my_pedal.GetComponent<PedalAnim>();
				if( pedal_anim != null )
					pedal_anim.SetBeaters( my_pedal.m_beater, other_pedal.m_beater );
			}
		}
	}

	public override void AddHandAndFootDrum( int id, DrumType type, Vector3 hand_pos, Quaternion hand_rot, Vector3 foot_pos, Quaternion foot_rot )
	{
		// MovePedal applies the foot pose to the drum's child named Foot, or to the drum itself
		// when it has none.
		AddHandDrum( id, type, hand_pos, hand_rot );
		MovePedal( id, foot_pos, foot_rot );
	}

	/// <summary>
	/// Ends a rebuild: one UpdateIds stands in for those skipped during the adds, and bells are
	/// paired only now that every ride exists.
	/// </summary>
	public override void EndDrumkit()
	{
		m_skip_update_ids = false;
		UpdateIds();
		UpdateBellToRideMap();
	}

	/// <summary>
	/// Pairs each RIDE_BELL with the nearest ride by world distance, where a ride is any name
	/// starting with RIDE but not RIDE_BELL. Several bells can map to one ride, and a bell with no
	/// ride gets no entry. Every bell is compared with every drum.
	/// </summary>
	public void UpdateBellToRideMap()
	{
		m_bell_to_ride.Clear();

		// loop through bell
		foreach( var item in m_id_to_go )
		{
			GameObject go = item.Value;
			if( !go.name.StartsWith( "RIDE_BELL" ) )
				continue;

			float   min_dist = float.PositiveInfinity;
			int     min_id = -1;

			// loop through rides to find closest
			foreach( var item2 in m_id_to_go )
			{
				GameObject go2 = item2.Value;
				if( !go2.name.StartsWith( "RIDE" ) || go2.name.StartsWith( "RIDE_BELL" ) )
					continue;

				float dist = Vector3.Distance( go.transform.position, go2.transform.position );
				if( dist < min_dist )
				{
					min_dist = dist;
					min_id = item2.Key;
				}
			}

			if( min_id != -1 )
				m_bell_to_ride[item.Key] = min_id;
		}
	}

	/// <summary>
	/// Destroys a drum and unregisters it. Removing a master kick first rebuilds its slave as a
	/// CUSTOM_FOOT under the same id and at the same pose, since HitDrumLocal sends slave hits to
	/// m_kick_master.
	/// </summary>
	public void RemoveDrum( int id )
	{
		GameObject go;
		if( !m_id_to_go.TryGetValue( id, out go ) )
			return;

		// kick is master of slave
		if( go.name.StartsWith( "KICK" ) && !go.name.StartsWith( "KICK_SLAVE" ) )
		{
			// find slave
			foreach( var item in m_id_to_go )
			{
				if( item.Value.name.StartsWith( "KICK_SLAVE" ) )
				{
					// convert local pos and rot to relative
					Vector3 local_pos = this.gameObject.transform.InverseTransformPoint( item.Value.transform.position );
					Quaternion inv_rot = Quaternion.Inverse( this.gameObject.transform.rotation );
					Quaternion local_rot = inv_rot * item.Value.transform.rotation;

					// remove prefab
					GameObject.Destroy( item.Value );
					m_kick_master = null;

					// add new item as custom pedal prefab
					this.AddFootDrum( item.Key, DrumType.CUSTOM_FOOT, local_pos, local_rot );
					break;
				}
			}
		}

		// remove prefab
		GameObject.Destroy( go );
		
		// remove from map
		m_id_to_go.Remove( id );

		// update ids
		UpdateIds();

		// update bell rides pairs
		if( go.name.StartsWith( "RIDE" ) )
			UpdateBellToRideMap();
	}

	/// <summary>
	/// Leaves the highlight fields m_prev_id and m_saved_mats untouched; BeginDrumkit resets them
	/// after calling this.
	/// </summary>
	public void ClearDrums()
	{
		// remove all drums
		foreach( var item in m_id_to_go )
			GameObject.Destroy( item.Value );

		m_id_to_go.Clear();

		UpdateIds();

		m_bell_to_ride.Clear();
		m_kick_master = null;
	}

	/// <summary>
	/// Sets the drum's local pose while a child named Foot keeps its world pose, so moving the hand
	/// part does not drag the pedal along. Cymbal rest state and any stand are then refreshed from
	/// the new pose.
	/// </summary>
	public void MoveDrum( int id, Vector3 hand_pos, Quaternion hand_rot )
	{
		GameObject drum;
		if( !m_id_to_go.TryGetValue( id, out drum ) )
			return;

		// slave pedal has child, save position before moving
		Transform pedal_tf = drum.transform.Find( "Foot" );
		Vector3 foot_pos = Vector3.zero;
		Quaternion foot_rot = Quaternion.identity;
		if( pedal_tf != null )
		{
			foot_pos = pedal_tf.gameObject.transform.position;
			foot_rot = pedal_tf.gameObject.transform.rotation;
		}

		drum.transform.localPosition = hand_pos;
		drum.transform.localRotation = hand_rot;

		// restore pedal position
		if( pedal_tf != null )
		{
			pedal_tf.gameObject.transform.position = foot_pos;
			pedal_tf.gameObject.transform.rotation = foot_rot;
		}

		// new pos/rot, so need to update cymbals
		UpdateCymbals( drum );

		// also update stand, if drum has one
		IStand stand = drum.GetComponentInChildren<IStand>();
		if( stand != null )
			stand.UpdateStand();

		Hihats hihats = drum.GetComponentInChildren<Hihats>(); 
		if( hihats != null && hihats.m_hh_bot != null )
			hihats.m_hh_bot.transform.Rotate( 180.0f, 0.0f, 0.0f );
	}

	/// <summary>
	/// Treats the pose as kit-space values even for a nested Foot child. The object is moved under
	/// the kit, posed, and returned to its old parent with its world pose kept and its sibling
	/// index restored, so child order stays the same.
	/// </summary>
	public void MovePedal( int id, Vector3 foot_pos, Quaternion foot_rot )
	{
		GameObject drum;
		if( !m_id_to_go.TryGetValue( id, out drum ) )
			return;

		// is this slave?
		Transform child_tf = drum.transform.Find( "Foot" );
		GameObject to_update = (child_tf == null ? drum : child_tf.gameObject);

		// localpos/rot is in this object space, so zero out parent first
		Transform parent = to_update.transform.parent;
		int sibling_idx = to_update.transform.GetSiblingIndex();
		to_update.transform.SetParent( this.gameObject.transform );

		to_update.transform.localPosition = foot_pos;
		to_update.transform.localRotation = foot_rot;

		// return to old parent
		to_update.transform.SetParent( parent, true );
		to_update.transform.SetSiblingIndex( sibling_idx );
	}

	/// <summary>
	/// hit_pos must already be in kit space. A bell is first resolved to its ride, then a slave
	/// kick to its master, then every drum head is hit, and cymbals get an impulse only on hand
	/// hits.
	/// </summary>
	public void HitDrumLocal( int id, float vol, bool foot, Vector3 hit_pos )
	{
		// lookup drum, return if not found
		GameObject drum;
		if( !m_id_to_go.TryGetValue( id, out drum ) )
			return;

		if( drum.name.StartsWith( "RIDE_BELL" ) )
		{
			// lookup corresponding ride drum
			if( !m_id_to_go.TryGetValue( GetRideId( id ), out drum ) )
				return;
		}

		// special case for slave kick
		if( drum.name.StartsWith( "KICK_SLAVE" ) )
			drum = m_kick_master;

		// apply impulse to drum heads
		DrumHead[] drum_heads = drum.GetComponentsInChildren<DrumHead>();
		foreach( DrumHead dh in drum_heads )
			dh.Hit( vol );

		// no cymbal impulse if hit with foot
		if( foot )
			return;

		// apply impulse to cymbals as well
		Transform hihats_tf = null;
		// For hihats only the Cymbal components under the top cymbal get the impulse, and the
		// hihats transform is passed to ApplyImpulse; other drums pass null there.
		Hihats hihats = drum.GetComponentInChildren<Hihats>();
		if( hihats != null )
		{
			hihats_tf = drum.transform;
			drum = hihats.m_hh_top;
		}

		Cymbal[] cymbals = drum.GetComponentsInChildren<Cymbal>();
		foreach( Cymbal c in cymbals )
			c.ApplyImpulse( hit_pos, vol, this.gameObject.transform, hihats_tf );
	}

	public void HitHandDrum( int id, float vol, Vector3 hit_pos )
	{
		// Converts the world hit point into kit space before dispatching.
		Vector3 local_pos = this.gameObject.transform.InverseTransformPoint( hit_pos );
		HitDrumLocal( id, vol, false, local_pos );
	}

	public override void HitHandDrum( int id, float vol, bool left_hand )
	{
		// no sticks, nothing to hit with
		if( m_left_stick == null )
			return;

		// lookup correct stick/hand transforms
		Vector3 hit_pos = (left_hand ? m_left_stick.transform.position : m_right_stick.transform.position);
		this.HitHandDrum( id, vol, hit_pos );
	}

	public override void HitFootDrum( int id, float vol, bool splash )
	{
		// Foot hits return before the cymbal step, so the zero position is never read.
		HitDrumLocal( id, vol, true, Vector3.zero );
	}

	public override void SetHihatOpenness( int id, float openness )
	{
		// lookup hihats, return if not found
		GameObject hihats;
		// Any id whose object has no Hihats component is ignored; only m_openness is written.
		if( !m_id_to_go.TryGetValue( id, out hihats ) )
			return;

		// update openness
		Hihats hh = hihats.GetComponentInChildren<Hihats>();
		if( hh != null )
			hh.m_openness = openness;
	}

	public override void ChokeCymbal( int id )
	{
		// lookup, return if not found
		GameObject go;
		if( !m_id_to_go.TryGetValue( id, out go ) )
			return;

		// choke cymbal if possible
		Cymbal cymbal = go.GetComponentInChildren<Cymbal>(); 
		if( cymbal != null )
			cymbal.Choke();
	}

	/// <summary>
	/// Poses a stick in kit space, then blends the hand between grip children of the stick
	/// according to the stick's local x. Negative x moves from hand_american toward hand_german,
	/// reaching it at x = -0.4, and positive x moves toward hand_french, reaching it at x = 0.6.
	/// For example x = 0.3 gives t = 0.5, halfway between the two grips. All three grip children
	/// must exist whenever hand is set.
	/// </summary>
	void UpdateStick( GameObject stick, GameObject hand, Vector3 stick_pos, Vector3 stick_dir, Vector3 hand_dir )
	{
		// reset to tapper origin
		stick.transform.localPosition = stick_pos;
		// Looking along the negated direction points the stick's local forward axis opposite to
		// stick_dir.
		stick.transform.localRotation = Quaternion.LookRotation( -stick_dir );

		// update hand visibility and position/rotation?
		if( hand != null )
		{
			// american grip at 0, french grip at 60
			Transform french_tf = stick.transform.Find( "hand_french" );
			Transform american_tf = stick.transform.Find( "hand_american" );
			Transform german_tf = stick.transform.Find( "hand_german" );

			Vector3 target_pos;
			Quaternion target_rot;
			float x = stick.transform.localPosition.x;

			if( x < 0.0f )
			{
				float t = Mathf.Clamp01( x / -0.4f );
				target_pos = Vector3.Lerp( american_tf.localPosition, german_tf.localPosition, t );
				target_rot = Quaternion.Slerp( american_tf.localRotation, german_tf.localRotation, t );
			}
			else
			{
				float t = Mathf.Clamp01( x / 0.6f );
				target_pos = Vector3.Lerp( american_tf.localPosition, french_tf.localPosition, t );
				target_rot = Quaternion.Slerp( american_tf.localRotation, french_tf.localRotation, t );
			}

			// update hand position/rotation
			hand.transform.localPosition = target_pos;
			// The rotation taking stick_dir onto hand_dir is applied on top of the grip pose, so
			// equal directions leave the grip pose as it is.
			hand.transform.localRotation = Quaternion.FromToRotation( stick_dir, hand_dir ) * target_rot;
		}
	}

	/// <summary>
	/// Recomputes each Cymbal's rest state after its drum is placed or moved. Only components whose
	/// exact type is RackTom get an upward rest normal and a pivot c.m_radius beyond the drum's
	/// centre, along the direction from the throne. Every other cymbal takes the drum's up axis in
	/// kit space. Reset runs last so it sees the new values.
	/// </summary>
	void UpdateCymbals( GameObject go )
	{
		Cymbal[] cymbals = go.GetComponentsInChildren<Cymbal>();

		foreach( Cymbal c in cymbals )
		{
			if( c.GetType() == typeof( RackTom ) )
			{
				c.m_rest_normal = Vector3.up;

				// If the drum sits exactly at the throne, Normalize leaves a zero vector and the
				// pivot falls on the drum's centre.
				Vector3 dir = go.transform.position - m_throne.position;
				dir.Normalize();

				Vector3 pivot = go.transform.position + dir * c.m_radius;

				(c as RackTom).SetPivot( pivot );
			}
			else
			{
				c.m_rest_normal = this.gameObject.transform.InverseTransformDirection( go.transform.up );
			}

			c.Reset();
		}
	}

	/// <summary>
	/// Reapplies UpdateCymbals to every drum, which ends with Reset on each Cymbal.
	/// </summary>
	public override void StopAnimation()
	{
		foreach( var item in m_id_to_go )
			this.UpdateCymbals( item.Value );
	}

	/// <summary>
	/// Returns the live list, not a copy; its contents change on every UpdateIds.
	/// </summary>
	public List<int> GetIds()
	{
		return m_ids;
	}

	/// <summary>
	/// Rebuilds m_ids in dictionary enumeration order. Each drum adds its id, and hihats and
	/// hand-and-foot drums also add the negated id for their pedal, so hihats at id 3 give 3 and
	/// -3. GetName reports negative ids as pedals.
	/// </summary>
	void UpdateIds()
	{
		m_ids.Clear();
		foreach( var item in m_id_to_go )
		{
			int id = item.Key;
			GameObject go = item.Value;

			// add positive id
			m_ids.Add( id );

			// special case hihats
			if( go.name.StartsWith( "HIHATS" ) || go.name.StartsWith( "CUSTOM_HAND_AND_FOOT" ) )
				m_ids.Add( -id );
		}
	}

	// these functions should never fail on valid data
	public int GetRideId( int bell_id )
	{
		// -1 if bell_id has no ride, as GetBellId for a ride without a bell.
		return m_bell_to_ride.TryGetValue( bell_id, out int ride_id ) ? ride_id : -1;
	}

	/// <summary>
	/// Linear scan that returns the first bell found when several share the ride, or -1 when none
	/// does.
	/// </summary>
	public int GetBellId( int ride_id )
	{
		foreach( var item in m_bell_to_ride )
			if( item.Value == ride_id )
				return item.Key;
		return -1;
	}

	/// <summary>
	/// Builds a display name from the object name, with a negative id meaning that drum's pedal.
	/// The text after the last underscore is dropped, underscores become spaces and each word is
	/// title-cased. For example RACK_TOM_10_5 gives Rack Tom 10 with an inch mark, and -3 for
	/// HIHATS_3 gives Hihats Pedal. An unknown id gives an empty string, and raw returns the object
	/// name unchanged.
	/// </summary>
	public string GetName( int id, bool raw = false )
	{
		bool is_pedal = id < 0;
		// Pedal ids are the negated drum key, so the absolute value finds the drum.
		id = Mathf.Abs( id );

		GameObject go;
		if( !m_id_to_go.TryGetValue( id, out go ) )
			return string.Empty;

		string go_name = go.name;
		if( raw )
			return go_name;

		// clean up obj name to use as sprite name
		int idx = go_name.LastIndexOf( '_' );
		if( idx >= 0 )
			go_name = go_name.Substring( 0, idx );
		go_name = go_name.Replace( "_", " " );

		// capitalize letters
		string[] words = go_name.Split( ' ' );
		for( int i = 0; i < words.Length; ++i )
			words[i] = char.ToUpper( words[i][0] ) + words[i].Substring( 1 ).ToLower();

		go_name = string.Join( " ", words );

		// add quotes to "rack tom x x" and "floor tom x x"
		if( go_name.StartsWith( "Rack" ) || go_name.StartsWith( "Floor" ) )
			go_name += "\"";

		// For example CUSTOM_HAND_AND_FOOT gives Custom Hand&Foot, or Custom H&F Pedal for its
		// negative id.
		if( go_name.Contains( "Hand And Foot" ) )
			go_name = go_name.Replace( "Hand And Foot", is_pedal ? "H&F Pedal" : "Hand&Foot" );
		else if( is_pedal )
			go_name += " Pedal";

		return go_name;
	}

	/// <summary>
	/// Compares the full object name, such as SNARE1_2, not the display name from GetName; returns
	/// the first match or -1.
	/// </summary>
	public int GetId( string name )
	{
		foreach( var item in m_id_to_go )
			if( item.Value.name == name )
				return item.Key;
		return -1;
	}

	/// <summary>
	/// Returns the drum root's pose relative to its parent, which is the kit for every drum added
	/// here.
	/// </summary>
	public Vector3 GetHandPos( int id )
	{
		// lookup drum, return if not found
		GameObject go;
		if( !m_id_to_go.TryGetValue( id, out go ) )
			return Vector3.zero;

		return go.transform.localPosition;
	}

	/// <summary>
	/// Euler angles in degrees as Unity reports them, each from 0 to 360.
	/// </summary>
	public Vector3 GetHandRot( int id )
	{
		// lookup drum, return if not found
		GameObject go;
		if( !m_id_to_go.TryGetValue( id, out go ) )
			return Vector3.zero;

		return go.transform.localEulerAngles;
	}

	/// <summary>
	/// Reverses MovePedal's step: while the object sits under the kit its localPosition is the
	/// kit-space value, and then its parent and sibling index are restored.
	/// </summary>
	public Vector3 GetFootPos( int id )
	{
		// lookup drum, return if not found
		GameObject go;
		if( !m_id_to_go.TryGetValue( id, out go ) )
			return Vector3.zero;

		// slave pedal has child named Foot
		Transform child_tf = go.transform.Find( "Foot" );
		GameObject to_query = (child_tf == null ? go : child_tf.gameObject);

		// query world position and convert to local
		Transform parent = to_query.transform.parent;
		int sibling_idx = to_query.transform.GetSiblingIndex();
		to_query.transform.SetParent( this.gameObject.transform );

		// grab local pos
		Vector3 local_pos = to_query.transform.localPosition;

		// return to old parent
		to_query.transform.SetParent( parent, true );
		to_query.transform.SetSiblingIndex( sibling_idx );

		return local_pos;
	}

	/// <summary>
	/// Same procedure as GetFootPos, reading the kit-space rotation as Euler angles.
	/// </summary>
	public Vector3 GetFootRot( int id )
	{
		// lookup drum, return if not found
		GameObject go;
		if( !m_id_to_go.TryGetValue( id, out go ) )
			return Vector3.zero;

		// slave pedal has child named Foot
		Transform child_tf = go.transform.Find( "Foot" );
		GameObject to_query = (child_tf == null ? go : child_tf.gameObject);

		// query world rotation and convert to local
		Transform parent = to_query.transform.parent;
		int sibling_idx = to_query.transform.GetSiblingIndex();
		to_query.transform.SetParent( this.gameObject.transform );

		// grab local rot
		Vector3 local_rot = to_query.transform.localEulerAngles;

		// return to old parent
		to_query.transform.SetParent( parent, true );
		to_query.transform.SetSiblingIndex( sibling_idx );

		return local_rot;
	}

	/// <summary>
	/// Appends every material slot of every renderer under go, in renderer order, to m_saved_mats
	/// and replaces each slot with mat. RestoreMaterials must walk the same objects in the same
	/// order to read them back.
	/// </summary>
	void SaveAndOverrideMaterials( GameObject go, Material mat )
	{
		Renderer[] renderers = go.GetComponentsInChildren<Renderer>();
		foreach( Renderer r in renderers )
		{
			// The array is edited and then assigned back as a whole, because changing elements of
			// the array returned by sharedMaterials does not change the renderer.
			Material[] materials = r.sharedMaterials;
			for( int i = 0; i < r.sharedMaterials.Length; ++i )
			{
				m_saved_mats.Add( materials[i] );
				materials[i] = mat;
			}
			r.sharedMaterials = materials;
		}
	}

	/// <summary>
	/// idx is shared between calls, so the drum and then its stand read consecutive runs of
	/// m_saved_mats in the order HighlightDrum saved them.
	/// </summary>
	void RestoreMaterials( GameObject go, ref int idx )
	{
		Renderer[] renderers = go.GetComponentsInChildren<Renderer>();
		foreach( Renderer r in renderers )
		{
			Material[] materials = r.sharedMaterials;
			for( int i = 0; i < r.sharedMaterials.Length; ++i )
				materials[i] = m_saved_mats[idx++];
			r.sharedMaterials = materials;
		}
	}

	/// <summary>
	/// Moves the highlight to id, or clears it when id is -1. The previous drum and its stand get
	/// their saved materials back, then the new drum's materials are saved and replaced with mat. A
	/// bell id is redirected to its ride, and an unknown id returns early with the old highlight
	/// left in place.
	/// </summary>
	public void HighlightDrum( int id, Material mat )
	{
		GameObject go = null;
		if( id != -1 )
		{
			id = Mathf.Abs( id );
			if( !m_id_to_go.TryGetValue( id, out go ) )
				return;

			// need to map to corresponding ride; a bell without one stays itself (nothing to
			// highlight)
			if( go.name.StartsWith( "RIDE_BELL" ) && m_bell_to_ride.TryGetValue( id, out int ride_id ) )
			{
				id = ride_id;
				if( !m_id_to_go.TryGetValue( id, out go ) )
					return;
			}
		}
		
		// revert to saved materials, if valid
		GameObject prev_go;
		// If the previous drum was removed, its saved materials are simply dropped by the Clear
		// below.
		if( m_prev_id != -1 && m_id_to_go.TryGetValue( m_prev_id, out prev_go ) )
		{
			int idx = 0;

			RestoreMaterials( prev_go, ref idx );

			// lookup corresponding stand, if exists
			Transform prev_stand_tf = this.gameObject.transform.Find( "_stand_" + prev_go.name );
			if( prev_stand_tf != null )
			{
				GameObject prev_stand_go = prev_stand_tf.gameObject;
				RestoreMaterials( prev_stand_go, ref idx );
			}
		}

		// clear old materials
		m_saved_mats.Clear();

		if( id != -1 )
		{
			// save and override materials
			SaveAndOverrideMaterials( go, mat );

			// lookup corresponding stand, if exists
			Transform stand_tf = this.gameObject.transform.Find( "_stand_" + go.name );
			if( stand_tf != null )
			{
				GameObject stand_go = stand_tf.gameObject;
				SaveAndOverrideMaterials( stand_go, mat );
			}
		}

		// id may have been replaced by the ride's id, so the next call restores the object that
		// was actually changed.
		m_prev_id = id;
	}

	/// <summary>
	/// Keys are the positive ids passed to the Add methods; the negated pedal ids exist only in
	/// m_ids.
	/// </summary>
	Dictionary<int, GameObject> m_id_to_go = new Dictionary<int, GameObject>();
	/// <summary>
	/// Bell id to nearest ride id, rebuilt by UpdateBellToRideMap and cleared by ClearDrums.
	/// </summary>
	Dictionary<int, int> m_bell_to_ride = new Dictionary<int, int>();

	Vector2 m_sprite_offset = Vector2.zero;

	/// <summary>
	/// Flattened id list returned by GetIds, drum ids plus negated pedal ids.
	/// </summary>
	List<int> m_ids = new List<int>();

	/// <summary>
	/// Id whose materials are currently replaced, or -1; m_saved_mats holds its originals and then
	/// its stand's, in save order.
	/// </summary>
	int m_prev_id = -1;
	List<Material> m_saved_mats = new List<Material>();
}
