using System.Collections.Generic;
using System.ServiceModel.Description;

namespace IxlaNo.Wcf
{
    /// <summary>
    /// An extension class for behavior collections.
    /// </summary>
    public static class BehaviorCollectionExtensions
    {
        /// <summary>
        /// Finds or creates a service behavior of the specified type in the behavior collection.
        /// </summary>
        /// <typeparam name="TServiceBehavior">The service behavior type.</typeparam>
        /// <param name="behaviorCollection">The behavior collection.</param>
        /// <returns>The service behavior.</returns>
        public static TServiceBehavior FindOrCreate<TServiceBehavior>(this KeyedByTypeCollection<IServiceBehavior> behaviorCollection)
            where TServiceBehavior : IServiceBehavior, new()
        {
            // Find returns the first behavior of this type, or null when there is none. An
            // existing instance is reused, so any settings already made on it are kept.
            var serviceBehavior = behaviorCollection.Find<TServiceBehavior>();
            if (serviceBehavior != null)
            {
                return serviceBehavior;
            }

            // This is reached only when none is present, so Add cannot hit the duplicate-type
            // exception. The caller gets the instance now stored in the collection, so changes to
            // it take effect.
            serviceBehavior = new TServiceBehavior();
            behaviorCollection.Add(serviceBehavior);
            return serviceBehavior;
        }

        /// <summary>
        /// Finds or creates an operation behavior of the specified type in the behavior collection.
        /// </summary>
        /// <typeparam name="TOperationBehavior">The operation behavior type.</typeparam>
        /// <param name="behaviorCollection">The behavior collection.</param>
        /// <returns>The operation behavior.</returns>
        public static TOperationBehavior FindOrCreate<TOperationBehavior>(this KeyedByTypeCollection<IOperationBehavior> behaviorCollection)
            where TOperationBehavior : IOperationBehavior, new()
        {
            // This is the same find-then-add rule as for service behaviors, applied to operation
            // behaviors.
            var operationBehavior = behaviorCollection.Find<TOperationBehavior>();
            if (operationBehavior != null)
            {
                return operationBehavior;
            }

            operationBehavior = new TOperationBehavior();
            behaviorCollection.Add(operationBehavior);
            return operationBehavior;
        }

        /// <summary>
        /// Finds or creates a endpoint behavior of the specified type in the behavior collection.
        /// </summary>
        /// <typeparam name="TEndpointBehavior">The endpoint behavior type.</typeparam>
        /// <param name="behaviorCollection">The behavior collection.</param>
        /// <returns>The endpoint behavior.</returns>
        public static TEndpointBehavior FindOrCreate<TEndpointBehavior>(this KeyedByTypeCollection<IEndpointBehavior> behaviorCollection)
            where TEndpointBehavior : IEndpointBehavior, new()
        {
            // This is the same find-then-add rule as for service behaviors, applied to endpoint
            // behaviors.
            var endpointBehavior = behaviorCollection.Find<TEndpointBehavior>();
            if (endpointBehavior != null)
            {
                return endpointBehavior;
            }

            endpointBehavior = new TEndpointBehavior();
            behaviorCollection.Add(endpointBehavior);
            return endpointBehavior;
        }
    }
}
