/*
 * Runs one lane of a zombie shooter: zombies from SpawnZombie walk toward +x at their own speed,
 * and each key press or hard drum hit on this lane fires the weapon and damages the front zombie.
 * The zombie and speed lists are kept in spawn order, so index 0 is always the oldest zombie and
 * the only one hit. A zombie reaching x = 4.9 sets m_game_over, which stops Update for this lane
 * until StartGame clears the flag and destroys the remaining zombies.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;


public class ZombieLane : MonoBehaviour {
    public GameObject m_zombie_prefab = null;
    public GameObject m_weapon = null;
    public Transform m_muzzle = null;
    public Material m_muzzle_mat = null;
    [HideInInspector] public KeyCode m_key = KeyCode.None;
    [HideInInspector] public int m_drum_idx = 0;
    [HideInInspector] public bool m_game_over = false;

    /// <summary>
    /// Parallel to m_zombie_speeds: zombie i moves at speed i, so every add, remove and clear
    /// touches both lists.
    /// </summary>
    List<GameObject> m_zombies = new List<GameObject>();
    List<float> m_zombie_speeds = new List<float>();


    public void StartGame() {
        m_game_over = false;

        foreach (var o in m_zombies) {
            Destroy(o);
        }
        m_zombies.Clear();
        m_zombie_speeds.Clear();
    }

    public void SpawnZombie(float speed) {
        var zombie = Instantiate(m_zombie_prefab);
        // Starts at x = -1, keeping the prefab's height and taking this lane's z.
        zombie.transform.position = new Vector3(-1,
                                                zombie.transform.position.y,
                                                gameObject.transform.position.z);
        // The child slider works as health, starting full at 1; each hit removes 0.1.
        zombie.GetComponentInChildren<Slider>().value = 1;
        // Applies the normal colour through the same coroutine that restores it after hit flashes.
        StartCoroutine(ResetZombieColor(zombie, 0.0f));
        m_zombies.Add(zombie);
        m_zombie_speeds.Add(speed);
    }

    void UpdateZombie(GameObject zombie, float zombie_speed) {
        var p = zombie.transform.position;
        p.x += zombie_speed * Time.deltaTime;
        // A zombie passing x = 4.9 is clamped there and ends this lane's game.
        if (p.x > 4.9f) {
            p.x = 4.9f;
            m_game_over = true;
        }
        zombie.transform.position = p;

        var e = zombie.transform.eulerAngles;
        // Tilt added by hits decays back toward 0 at 40 degrees per second.
        e.z = Mathf.MoveTowardsAngle(e.z, 0, 40.0f * Time.deltaTime);
        zombie.transform.eulerAngles = e;
    }

    void FireWeapon() {
        {
            var e = m_weapon.transform.eulerAngles;
            // Recoil kick of 3 to 8 degrees, undone over time by UpdateWeapon.
            e.z -= UnityEngine.Random.Range(3.0f, 8.0f);
            m_weapon.transform.eulerAngles = e;
        }

        // Muzzle flash quad with random spin and size, destroyed after 0.1 s.
        var m = GameObject.CreatePrimitive(PrimitiveType.Quad);
        m.GetComponent<Renderer>().material = m_muzzle_mat;
        m.transform.position = m_muzzle.position;
        m.transform.rotation = Quaternion.Euler(0, -90, UnityEngine.Random.Range(0.0f, 360.0f));
        m.transform.localScale = new Vector3(UnityEngine.Random.Range(0.09f, 0.11f),
                                             UnityEngine.Random.Range(0.09f, 0.11f),
                                             1);
        Destroy(m, 0.1f);
    }

    void UpdateWeapon() {
        var e = m_weapon.transform.eulerAngles;
        e.z = Mathf.MoveTowardsAngle(e.z, 0, 40.0f * Time.deltaTime);
        m_weapon.transform.eulerAngles = e;
    }

    void HitZombie() {
        var zombie = m_zombies[0];
        var e = zombie.transform.eulerAngles;
        e.z += UnityEngine.Random.Range(5.0f, 10.0f);
        zombie.transform.eulerAngles = e;

        var s = zombie.GetComponentInChildren<Slider>();
        s.value -= 0.1f;
        // Ten hits take the value from 1 to about 0, so the threshold of 0.001 absorbs float error
        // instead of testing for exact zero.
        if (s.value <= 0.001f) {
            m_zombies.RemoveAt(0);
            m_zombie_speeds.RemoveAt(0);
            Destroy(zombie);
            s.value = 1;
        } else {
            // Flashes the zombie for 0.1 s before ResetZombieColor restores the normal colour.
            zombie.GetComponent<Renderer>().material.color = new Color(183.0f / 255, 0.0f, 0.0f);
            StartCoroutine(ResetZombieColor(zombie, 0.1f));
        }
    }

    IEnumerator ResetZombieColor(GameObject zombie, float delay) {
        yield return new WaitForSeconds(delay);
        // The zombie may be destroyed during the delay; Unity's overloaded null check catches a
        // destroyed object.
        if (zombie != null) {
            zombie.GetComponent<Renderer>().material.color = new Color(119.0f / 255, 137.0f / 255, 77.0f / 255);
        }
    }

    void Update() {
        if (m_game_over) {
            return;
        }

        UpdateWeapon();

        // Indexes both parallel lists together so each zombie moves at its own speed.
        for (int i = 0; i < m_zombies.Count; ++i) {
            UpdateZombie(m_zombies[i], m_zombie_speeds[i]);
        }

        bool hit = Input.GetKeyDown(m_key);
        foreach (var v in Elronia2.GetInstance().GetHitQueue()) {
            if (v.idx == m_drum_idx && v.speed >= 2) {
                hit = true;
                break;
            }
        }

        if (hit) {
            FireWeapon();
            // A shot with no zombies still fires and recoils, but there is nothing to damage.
            if (m_zombies.Count > 0) {
                HitZombie();
            }
        }
    }
}
