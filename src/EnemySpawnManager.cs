/*
 * Spawns enemies on the server after dungeon generation reports its room count. The enemy count is
 * half the rooms. Once timeBeforeSpawn seconds pass, each enemy takes a random spawn point and a
 * random prefab and is networked with NetworkServer.Spawn. Its point is then removed so no two
 * enemies share one. When all are spawned, one enemy carrying an EnemyKeyHolder receives the key.
 */
using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public class EnemySpawnManager : NetworkBehaviour
{
    [Header("Enemy Prefabs")]
    [SerializeField] private List<GameObject> enemyPrefabList;

    [Header("Spawn Settings")]
    [SerializeField] private float timeBeforeSpawn;
    
    private List<Transform> _enemySpawnPoints = new List<Transform>();

    [Server]
    public void InitializeEnemySpawnManager(int roomCount)
    {
        int enemyCount = DetermineEnemyCount(roomCount);
        FindEnemySpawnPoints();
        StartCoroutine(SpawnEnemiesOnDelay(enemyCount));
    }
    
    [Server]
    private int DetermineEnemyCount(int roomCount) // Determine the amount of enemies being spawned.
    {
        // Integer division rounds down: 7 rooms give 3 enemies, and 1 room gives none.
        return roomCount / 2;
    }

    [Server]
    private void FindEnemySpawnPoints()
    {
        EnemySpawnPoint[] spawnPoints = FindObjectsByType<EnemySpawnPoint>(FindObjectsSortMode.None);

        foreach (EnemySpawnPoint spawnPoint in spawnPoints)
        {
            // Points are appended to the existing list.
            _enemySpawnPoints.Add(spawnPoint.transform);
        }
    }

    [Server]
    private IEnumerator SpawnEnemiesOnDelay(int enemyCount)
    {
        yield return new WaitForSeconds(timeBeforeSpawn);

        for (int i = 0; i < enemyCount; i++)
        {
            CreateEnemy();
        }

        Debug.Log($"Spawned {enemyCount} enemies in the scene.");
        
        AssignKeyToRandomEnemy();
    }

    [Server]
    private void CreateEnemy()
    {
        // The integer Random.Range excludes its upper bound, so the index stays inside the
        // shrinking list.
        int randomSpawnPoint = Random.Range(0, _enemySpawnPoints.Count);
        Transform selectedSpawnPoint = _enemySpawnPoints[randomSpawnPoint];
        GameObject enemyToSpawn = DetermineEnemyType();
        
        NetworkServer.Spawn(Instantiate(enemyToSpawn, selectedSpawnPoint.position, Quaternion.identity));
        
        _enemySpawnPoints.Remove(selectedSpawnPoint);
    }

    [Server]
    private GameObject DetermineEnemyType()
    {
        return enemyPrefabList[Random.Range(0, enemyPrefabList.Count)];
    }
    
    [Server]
    private void AssignKeyToRandomEnemy()
    {
        // Every EnemyKeyHolder in the scene is a candidate, not only the enemies spawned here.
        EnemyKeyHolder[] enemiesInScene = FindObjectsByType<EnemyKeyHolder>(FindObjectsSortMode.None);
        int randomEnemy = Random.Range(0, enemiesInScene.Length);
        enemiesInScene[randomEnemy].ReceiveKeyFromServer(); // Give key to random enemy.

        Debug.Log("Assigned key to enemy.");
    }
}
