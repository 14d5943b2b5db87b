/*
 * Keeps a single child concept in step with its parent through four delegates. PrepareForPerist
 * saves the parent's current child, reusing the old child's ID, and writes the key of a newly
 * added child onto the parent. FollowUpPersist deletes the old child when the parent no longer has
 * one.
 */
using System;

namespace IxlaNo.Data
{
  public class SingularChildConceptPersister<TParent, TChild, TChildKey>
    where TChild : IKeyedConcept<TChildKey>
    where TChildKey: struct
  {
    public SingularChildConceptPersister(Func<TParent, TChild> getChild, Action<TParent, TChildKey> setChildKey, Func<TChild, MutationResult<TChildKey>> persistChild, Func<TChildKey, MutationResult<TChildKey>> deleteChild)
    {
      GetChild = getChild;
      SetChildKey = setChildKey;
      PersistChild = persistChild;
      DeleteChild = deleteChild;
    }

    public Func<TParent, TChild> GetChild { get; private set; }
    public Action<TParent, TChildKey> SetChildKey { get; private set; }
    public Func<TChild, MutationResult<TChildKey>> PersistChild { get; private set; }
    public Func<TChildKey, MutationResult<TChildKey>> DeleteChild { get; private set; }

    public void PrepareForPerist(TParent item, TParent existingItem)
    {
      var activeChild = GetChild(item);
      // Example: if the stored parent's child has ID 7, the active child is given ID 7 whatever it
      // held before; with no stored parent or child it gets null.
      var existingChildKey = existingItem == null || GetChild(existingItem) == null ? default(TChildKey?) : GetChild(existingItem).ID;
      if (activeChild != null)
      {
        activeChild.ID = existingChildKey;
        var result = PersistChild(activeChild);
        if (result.ActionTaken == ActionTaken.Add)
          SetChildKey(item, result.ID);
      }
    }

    public void FollowUpPersist(TParent item, TParent existingItem)
    {
      var activeChild = GetChild(item);
      var existingChildKey = existingItem == null || GetChild(existingItem) == null ? default(TChildKey?) : GetChild(existingItem).ID;
      if (activeChild == null && existingChildKey.HasValue)
        DeleteChild(existingChildKey.Value);
    }
  }
}
