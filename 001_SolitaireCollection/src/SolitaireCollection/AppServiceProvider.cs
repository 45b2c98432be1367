/*
 * Keeps registered services in a dictionary keyed by the type they were registered under, with at
 * most one service per type.
 */
using System;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Salad;

namespace SolitaireCollection
{
 public class AppServiceProvider : IServiceProvider
 {
  private readonly Dictionary<Type, object> services;

  public AppServiceProvider()
  {
   this.services = new Dictionary<Type, object>();
  }

  public void AddService(Type serviceType, object service)
  {
   if (serviceType == null)
   {
    throw new ArgumentNullException("serviceType");
   }

   if (service == null)
   {
    throw new ArgumentNullException("service");
   }

   // The object must be assignable to the key type, e.g. a derived class may be registered under
   // its base type, so callers can cast what GetService returns.
   if (!serviceType.IsAssignableFrom(service.GetType()))
   {
    throw new ArgumentException("service does not match the specified serviceType");
   }

   // Dictionary.Add throws ArgumentException if the type is already registered.
   this.services.Add(serviceType, service);
  }


  public object GetService(Type serviceType)
  {
   if (serviceType == null)
   {
    throw new ArgumentNullException("serviceType");
   }

   // An unregistered type throws KeyNotFoundException from the indexer rather than returning null.
   return this.services[serviceType];
  }


  public void RemoveService(Type serviceType)
  {
   if (serviceType == null)
   {
    throw new ArgumentNullException("serviceType");
   }

   // Removing a type that is not registered does nothing.
   this.services.Remove(serviceType);
  }
 }


}
