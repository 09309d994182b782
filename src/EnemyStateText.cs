/*
 * Each frame, shows the referenced enemy's current AI state name in a TextMeshPro label.
 */
using TMPro;
using UnityEngine;

public class EnemyStateText : MonoBehaviour
{
    [SerializeField] private EnemyAI _enemyAI;
    [SerializeField] private TMP_Text _text;

    private void Update()
    {
        _text.text = _enemyAI.CurrentState.ToString();
    }
}
