/*
 * Pairs a produce call's mutation result with its item, which is the stored item when nothing was
 * written.
 */
using System.Runtime.Serialization;

namespace IxlaNo.Data
{
  [DataContract]
  public class ProduceResult<TItem, TResultKey>
  {
    public ProduceResult()
    {
    }

    public ProduceResult(MutationResult<TResultKey> mutationResult, TItem item)
    {
      this.Item = item;
      this.MutationResult = mutationResult;
    }

    [DataMember]
    public TItem Item { get; set; }
    [DataMember]
    public MutationResult<TResultKey> MutationResult { get; set; }
  }
}
