/*
 * Keeps a server-side list of picked-up small items, each stored as an inventory prefab paired
 * with a durability value. It also drops those items back into the world as networked objects.
 * Adding maps the world item's IdentifierName to a serialized prefab, stores the pair and destroys
 * the world object. Dropping spawns the first entry's prefab with its durability, launches it
 * upward and removes that entry, so list order is drop order.
 */
using System.Collections.Generic;
using System.Linq;
using Mirror;
using UnityEngine;

public class Inventory : NetworkBehaviour
{
    [Header("Small Item Prefabs")] 
    [SerializeField] private GameObject testItemPrefab;
    [SerializeField] private GameObject keyPrefab;
    

    [Header("Inventory Information")]
    public List<KeyValuePair<GameObject, int>> inventory = new ();
    [SerializeField] private int maxInventorySlots = 4;



    [Command(requiresAuthority = false)]
    public void CmdAddItem(GameObject worldItem)
    {
        // Capacity is checked first, so a pickup into a full inventory leaves the world item in
        // the scene.
        if (inventory.Count >= maxInventorySlots)
        {
            Debug.Log("Inventory is full");
            return;
        }

        SmallItem itemInfo = worldItem.GetComponent<SmallItem>();


        if (itemInfo != null)
        {
            GameObject inventoryItemVersion = CompareWorldItemToPrefabs(itemInfo);

            // An unknown identifier yields null, so nothing is stored and the world item is not
            // destroyed.
            if (inventoryItemVersion)
            {
                inventory.Add(new (inventoryItemVersion, itemInfo.durability));
                NetworkServer.Destroy(worldItem);
                Destroy(worldItem);
            }

            else
            {
                Debug.LogError("inventory prefabs cannot identify name from " + worldItem.name);
            }
                
            
        }
    }

    [Command(requiresAuthority = false)]
    public void CmdRemoveFirstItem()
    {
        if (inventory.Count > 0)
        {
            var firstItem = inventory.First();
            inventory.Remove(firstItem);
        }

        else
        {
            Debug.Log("RemoveFirstItem called but there is no items in inventory.");
        }
        
    }

    [Command(requiresAuthority = false)]
    public void CmdDropAllItemsFromInventory()
    {
        // Iterates over a copy because each CreateDroppedItem call removes the first entry; the
        // copy only fixes how many drops happen, one per entry.
        foreach (var item in inventory.ToList())
        {
            CreateDroppedItem();
        }
    }

    [Server]
    private void CreateDroppedItem()
    {
        GameObject spawnedItem = Instantiate(GetFirstGameObjectInInventory(), transform.position + Vector3.up * 3f, Quaternion.identity);
        
        SmallItem itemInfo = spawnedItem.GetComponent<SmallItem>();
        // Prefab and durability are both read from the first entry before it is removed at the end
        // of this method, so they describe the same item.
        int itemDurability = GetDurabilityOfFirstInventoryObject();

        if (itemInfo)
        {
            itemInfo.durability = itemDurability;
        }

        NetworkServer.Spawn(spawnedItem);
        
        Rigidbody itemRb = spawnedItem.GetComponent<Rigidbody>();

        if (itemRb)
        {
            itemRb.AddForce(Vector3.up * 5f, ForceMode.Impulse);
        }
        
        CmdRemoveFirstItem();
    }

    public GameObject GetFirstGameObjectInInventory()
    {
        if (inventory.Count == 0)
        {
            return null;
        }
        return inventory.First().Key;
    }
    
    public int GetDurabilityOfFirstInventoryObject()
    {
        if (inventory.Count == 0)
        {
            return 0;
        }
        return inventory.First().Value;
    }

    private GameObject CompareWorldItemToPrefabs(SmallItem smallObject)
    {
        switch (smallObject.IdentifierName)
        {
            case "TestItem":
                return testItemPrefab;
            
            case "Key":
                return keyPrefab;
            
            default:
                return null;
        }
    }
}
