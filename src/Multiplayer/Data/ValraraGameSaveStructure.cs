/*
 * Plain serializable data classes that make up one save-game tree. ValraraGameSave holds the
 * shark, a list of players, a list of entities, a list of chests and a name string. Unity vectors
 * are copied into the ValraraGameSave_Vector3 and ValraraGameSave_Vector2 classes as plain floats,
 * and ToVector3 turns them back. Items are stored as id and count pairs, both for player
 * inventories and for chest contents. Lists with initializers start empty, while m_shark, the
 * vector fields and a chest's m_items start null until filled.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Valrara.Multiplayer.Data
{
  /// <summary>
  /// Temporary structure to save data.
  /// </summary>
  [Serializable]
  public class ValraraGameSave_Vector3
  {
    public float x;
    public float y;
    public float z;
    public ValraraGameSave_Vector3() { }
    public ValraraGameSave_Vector3(float x, float y, float z)
    {
      this.x = x;
      this.y = y;
      this.z = z;
    }
    /// <summary>
    /// Copies the three components, so the save object holds plain floats rather than a Vector3.
    /// </summary>
    public ValraraGameSave_Vector3(Vector3 vector)
    {
      this.x = vector.x;
      this.y = vector.y;
      this.z = vector.z;
    }

    public Vector3 ToVector3()
    {
      return new Vector3(x, y, z);
    }
  }
  /// <summary>
  /// Temporary structure to save data.
  /// </summary>
  [Serializable]
  public class ValraraGameSave_Vector2
  {
    public float x;
    public float y;
    public ValraraGameSave_Vector2() { }
    public ValraraGameSave_Vector2(float x, float y)
    {
      this.x = x;
      this.y = y;
    }
    /// <summary>
    /// Takes a Vector3 but keeps only x and y; z is dropped.
    /// </summary>
    public ValraraGameSave_Vector2(Vector3 vector)
    {
      this.x = vector.x;
      this.y = vector.y;
    }

    /// <summary>
    /// Rebuilds with z = 0, so a vector (3, 4, 7) stored through the constructor above comes back
    /// as (3, 4, 0).
    /// </summary>
    public Vector3 ToVector3()
    {
      return new Vector3(x, y);
    }
  }
  /// <summary>
  /// Dempgame chest save entity.
  /// </summary>
  [Serializable]
  public class ValraraGameSave_EntityChest : ValraraGameSave_Entity
  {
    // List of items in chest.
    public List<ValraraGameSave_PlayerInventoryItem> m_items;
  }
  /// <summary>
  /// Static entity.
  /// </summary>
  [Serializable]
  public class ValraraGameSave_Entity
  {
    public ValraraGameSave_Vector3 m_position;
    /// <summary>
    /// Rotation is kept as Euler angles in degrees, one float per axis, not as a quaternion.
    /// </summary>
    public ValraraGameSave_Vector3 m_eulerRotation;
    public int entityID;
    public string entitySting;
    public int health;
  }
  // ---
  /// <summary>
  /// Player inventory item.
  /// </summary>
  [Serializable]
  public class ValraraGameSave_PlayerInventoryItem
  {
    /// <summary>
    /// The pause menu fills these from a non-empty inventory slot: the slot item's index cast to
    /// int, and the slot's amount.
    /// </summary>
    public int m_itemID;
    public int m_itemCount;
  }
  /// <summary>
  /// Player image.
  /// </summary>
  [Serializable]
  public class ValraraGameSave_Player
  {
    public ValraraGameSave_Vector3 m_position;
    public ValraraGameSave_Vector3 m_rotation;
    /// <summary>
    /// Starts empty rather than null, so items can be added without a null check.
    /// </summary>
    public List<ValraraGameSave_PlayerInventoryItem> m_items = new List<ValraraGameSave_PlayerInventoryItem>();
    public string m_nickName = string.Empty;
  }
  // ---
  /// <summary>
  /// Shark. But only shark is in game.
  /// </summary>
  [Serializable]
  public class ValraraGameSave_Shark
  {
    /// <summary>
    /// The shark's position is stored in two dimensions and read back with z set to 0.
    /// </summary>
    public ValraraGameSave_Vector2 m_sharkPosition;
    public int health;
  }
  // ---
  /// <summary>
  /// Core of prog!
  /// </summary>
  [Serializable]
  public class ValraraGameSave
  {
    public ValraraGameSave_Shark m_shark;
    public List<ValraraGameSave_Player> m_player = new List<ValraraGameSave_Player>();
    public List<ValraraGameSave_Entity> m_entitys = new List<ValraraGameSave_Entity>();
    /// <summary>
    /// Chests have their own list typed as the derived class, so each chest's m_items list is part
    /// of the stored data.
    /// </summary>
    public List<ValraraGameSave_EntityChest> m_chest = new List<ValraraGameSave_EntityChest>();
    public string m_tagetName = string.Empty;
  }
}
