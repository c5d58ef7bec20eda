/*
 * Stores the given lesson number in the static Level01.m_lesson_num field.
 */
using UnityEngine;

public class SetLesson : MonoBehaviour {
    public void SetLessonNumber(int num) {
        Level01.m_lesson_num = num;
    }
}
