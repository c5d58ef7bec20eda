/*
 * Shows a live black-and-white image streamed as run lengths, with disks overlaid for tracked
 * positions. Start creates a 920×720 texture as the frame's sprite and registers both handlers
 * with StartRleStreaming; OnDestroy stops the stream.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

public class ConfigPanel_Lighting : MonoBehaviour
{
	public Image m_frame;
	public Image m_disk_lh;
	public Image m_disk_rh;
	public Image m_disk_lf;
	public Image m_disk_mf;
	public Image m_disk_rf;
	private Texture2D m_texture;

	private Color[] m_pixels;
	private int m_idx;
	private Color m_color;

	// Start is called before the first frame update
	void Start()
	{
		// This was measured in the prototype with the extended prop camera cover, on the 8" front display
		m_texture = new Texture2D(920, 720, TextureFormat.RGB24, false);
		m_frame.sprite = Sprite.Create(m_texture, new Rect(0, 0, m_texture.width, m_texture.height), new Vector2(0.5f, 0.5f), 100, 0, SpriteMeshType.FullRect);
		m_pixels = new Color[m_texture.width * m_texture.height];
		for( int i = 0; i < m_texture.width * m_texture.height; i++ )
			m_pixels[i] = Color.black;
		m_texture.SetPixels(m_pixels);
		m_texture.Apply();
		m_idx = 0;	// Always increments, but serves as a cache that is reset at the end of every frame. Stays in the range [0, texture width*height]
		m_color = Color.black;
		Elronia2.GetInstance().StartRleStreaming(ProcessRleData, UpdateScreenspaceMarkers);

		m_disk_lh.enabled = false;
		m_disk_rh.enabled = false;
		m_disk_lf.enabled = false;
		m_disk_mf.enabled = false;
		m_disk_rf.enabled = false;
	}

	private void OnDestroy()
	{
		Elronia2.GetInstance().StopRleStreaming();
	}

	private void ProcessRleData(UInt16[] data)
	{
		// Each call carries 64 runs of alternating colour, continuing from the colour and index
		// the previous call ended on, so one frame can span many calls.
		for( int i = 0; i < 64; i++ )
		{
			UInt16 length = data[i];
			Array.Fill(m_pixels, m_color, m_idx, length);

			m_idx += length;
			m_color = (m_color == Color.black) ? Color.white : Color.black;
		}

		// A frame is complete when the runs sum to exactly 920 × 720 = 662400 pixels; the texture
		// is then uploaded and the state reset to black at index 0.
		if( m_idx == m_texture.width * m_texture.height )
		{
			m_texture.SetPixels(m_pixels);
			m_texture.Apply();

			m_idx = 0;
			m_color = Color.black;
		}
	}

	private void UpdateScreenspaceMarkers(Vector3 lh, Vector3 rh, Vector2 lf, Vector2 mf, Vector2 rf)
	{
		// A negative x marks a position as absent and hides its disk. Hand disks are sized by z
		// times 2.2, foot disks a fixed 20.
		UpdateMarker(m_disk_lh, lh.x >= 0, new Vector3(lh.x, lh.y, lh.z * 2.2f));
		UpdateMarker(m_disk_rh, rh.x >= 0, new Vector3(rh.x, rh.y, rh.z * 2.2f));
		UpdateMarker(m_disk_lf, lf.x >= 0, new Vector3(lf.x, lf.y, 20));
		UpdateMarker(m_disk_mf, mf.x >= 0, new Vector3(mf.x, mf.y, 20));
		UpdateMarker(m_disk_rf, rf.x >= 0, new Vector3(rf.x, rf.y, 20));
	}

	private void UpdateMarker(Image disk, bool have_pos, Vector3 pos)
	{
		disk.enabled = have_pos;
		if( have_pos )
		{
			RectTransform frame_rt = m_frame.GetComponent<RectTransform>();
			// Maps texture pixels onto the frame's rect with y flipped, so row 0 is at the top;
			// e.g. x 460 of 920 lands halfway across sizeDelta.x.
			float x = frame_rt.anchoredPosition.x + frame_rt.sizeDelta.x * (pos.x / (float)m_texture.width);
			float y = frame_rt.anchoredPosition.y + frame_rt.sizeDelta.y * (1 - (pos.y / (float)m_texture.height));

			RectTransform rt = disk.GetComponent<RectTransform>();
			float size = pos.z;
			rt.anchoredPosition = new Vector2(x - 0.5f * size, y + 0.5f * size);
			rt.sizeDelta = new Vector2(size, size);
		}
	}
}
