/*
 * Keeps a queue of inactive instances of one UI prefab, created as children of this object. Start
 * fills it with m_initial_count, and Borrow takes one, creating one more if the queue is empty.
 * Borrow also resets the instance's RectTransform and activates it, and Return deactivates it and
 * queues it again.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class ObjectPool : MonoBehaviour {
    public GameObject  m_prefab;
    public int         m_initial_count;

    private Queue<GameObject> m_objs = new Queue<GameObject>();

    public void AddObjects( int count ) {
        for(int i = 0; i < count; i++) {
            var obj = Instantiate(m_prefab, this.gameObject.transform);
            obj.SetActive( false );
            m_objs.Enqueue( obj );
        }
    }

    public GameObject Borrow() {
        if(m_objs.Count == 0)
            AddObjects( 1 );
        var obj = m_objs.Dequeue();
        // The prefab needs a RectTransform; anchors and pivot are reset to the parent's
        // bottom-left corner so positions set by the caller are measured from there.
        RectTransform rect = obj.GetComponent<RectTransform>();
        rect.localRotation = Quaternion.identity;
        rect.localScale = Vector3.one;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.zero;
        rect.pivot = Vector2.zero;
        obj.SetActive( true );
        return obj;
    }

    public void Return( GameObject obj ) {
        // Only active objects are queued, so returning the same object twice does not queue it
        // twice.
        if(obj.activeSelf) {
            obj.SetActive( false );
            m_objs.Enqueue( obj );
        }
    }

    void Start() {
        AddObjects( m_initial_count );
    }
}
