/*
 * Adapts the game's EconomyManager to the IEconomy modding interface and runs every
 * IEconomyExtension as a chain of filters over money and resource amounts. Extensions are
 * refetched on both plugin events with the same release-then-create cycle. Each OnCreated and
 * OnReleased call is isolated so that a failing mod is reported as a ModException without stopping
 * the others. Each economy hook passes its amount through the extensions in list order, each
 * receiving the previous one's output, and hands back the final value through a ref parameter or
 * the return value. With no extensions, every hook returns its input unchanged.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ColossalFramework;
using ColossalFramework.Plugins;
using ColossalFramework.UI;
using ICities;


public class EconomyWrapper : IEconomy
{
	private EconomyManager m_economyManager;
	/// <summary>
	/// Starts empty so the release loop run from the constructor's first GetImplementations call
	/// does nothing.
	/// </summary>
	private List<IEconomyExtension> m_EconomyExtensions = new List<IEconomyExtension>();

	public EconomyWrapper(EconomyManager economyManager)
	{
		m_economyManager = economyManager;

		// Get any economy extensions that exist
		GetImplementations();

		// Args I don't care about params that are empty
		Singleton<PluginManager>.instance.eventPluginsChanged += GetImplementations;
		Singleton<PluginManager>.instance.eventPluginsStateChanged += GetImplementations;
	}

	/// <summary>
	/// Handler for both plugin events: releases the current extensions, fetches the new list and
	/// calls OnCreated on each.
	/// </summary>
	private void GetImplementations()
	{
		// Relase old
		OnEconomyExtensionsReleased();

		// Fetch, Create new
		this.m_EconomyExtensions = Singleton<PluginManager>.instance.GetImplementations<IEconomyExtension>();
		OnEconomyExtensionsCreated();
	}

	/// <summary>
	/// Unhooks first so no plugin event can rebuild the list after the final release.
	/// </summary>
	public void Release()
	{
		// Args I don't care about params that are empty
		Singleton<PluginManager>.instance.eventPluginsChanged -= new PluginManager.PluginsChangedHandler(this.GetImplementations);
		Singleton<PluginManager>.instance.eventPluginsStateChanged -= new PluginManager.PluginsChangedHandler(this.GetImplementations);

		OnEconomyExtensionsReleased();
	}

	public IManagers managers
	{
		get
		{
			return Singleton<SimulationManager>.instance.m_ManagersWrapper;
		}
	}

	/// <summary>
	/// One try per extension, so one mod's failure in OnCreated does not skip the rest; the wrapped
	/// error names the owning plugin when one is found.
	/// </summary>
	private void OnEconomyExtensionsCreated()
	{
		for (int i = 0; i < this.m_EconomyExtensions.Count; i++)
		{
			IEconomyExtension economyExtension = this.m_EconomyExtensions[i];
			try
			{
				economyExtension.OnCreated(this);
			}
			catch (Exception exception)
			{
				Type type = economyExtension.GetType();
				PluginManager.PluginInfo pluginInfo = Singleton<PluginManager>.instance.FindPluginInfo(type.Assembly);
				if (pluginInfo != null)
				{
					ModException exception2 = new ModException("The Mod " + pluginInfo.ToString() + " has caused an error", exception);
					UIView.ForwardException(exception2);
					Debug.LogException(exception2);
				}
				else
				{
					Debug.LogException(exception);
					UIView.ForwardException(new ModException("A Mod caused an error", exception));
				}
			}
		}
	}

	/// <summary>
	/// Same isolation as the creation loop, applied to OnReleased.
	/// </summary>
	private void OnEconomyExtensionsReleased()
	{
		for (int i = 0; i < this.m_EconomyExtensions.Count; i++)
		{
			IEconomyExtension economyExtension = this.m_EconomyExtensions[i];
			try
			{
				economyExtension.OnReleased();
			}
			catch (Exception exception)
			{
				Type type = economyExtension.GetType();
				PluginManager.PluginInfo pluginInfo = Singleton<PluginManager>.instance.FindPluginInfo(type.Assembly);
				if (pluginInfo != null)
				{
					ModException exception2 = new ModException("The Mod " + pluginInfo.ToString() + " has caused an error", exception);
					UIView.ForwardException(exception2);
					Debug.LogException(exception2);
				}
				else
				{
					Debug.LogException(exception);
					UIView.ForwardException(new ModException("A Mod caused an error", exception));
				}
			}
		}
	}

	/// <summary>
	/// Maps the game's resource enum to the modding enum one case at a time. Any game value not
	/// listed, for example a resource added to the game enum, becomes EconomyResource.None, so
	/// extensions see None for it.
	/// </summary>
	private EconomyResource Convert(EconomyManager.Resource resource)
	{
		EconomyResource result = EconomyResource.None;
		switch (resource)
		{
			case EconomyManager.Resource.Construction:
				return EconomyResource.Construction;
			case EconomyManager.Resource.Maintenance:
				return EconomyResource.Maintenance;
			case EconomyManager.Resource.LoanAmount:
				return EconomyResource.LoanAmount;
			case EconomyManager.Resource.LoanPayment:
				return EconomyResource.LoanPayment;
			case EconomyManager.Resource.PrivateIncome:
				return EconomyResource.PrivateIncome;
			case EconomyManager.Resource.CitizenIncome:
				return EconomyResource.CitizenIncome;
			case EconomyManager.Resource.TourismIncome:
				return EconomyResource.TourismIncome;
			case EconomyManager.Resource.PublicIncome:
				return EconomyResource.PublicIncome;
			case EconomyManager.Resource.RewardAmount:
				return EconomyResource.RewardAmount;
			case EconomyManager.Resource.PolicyCost:
				return EconomyResource.PolicyCost;
			case EconomyManager.Resource.BailoutAmount:
				return EconomyResource.BailoutAmount;
			case EconomyManager.Resource.RefundAmount:
				return EconomyResource.RefundAmount;
			case EconomyManager.Resource.LandPrice:
				return EconomyResource.LandPrice;
			case EconomyManager.Resource.Landscaping:
				return EconomyResource.Landscaping;
			case EconomyManager.Resource.FeePayment:
				return EconomyResource.FeePayment;
			default:
				return result;
		}
	}

	/// <summary>
	/// Order matters. For example, if the first extension adds 1000 and the second doubles, 5000
	/// becomes 6000 and then 12000.
	/// </summary>
	public long OnUpdateMoneyAmount(long internalCashAmount)
	{
		for (int i = 0; i < this.m_EconomyExtensions.Count; i++)
		{
			internalCashAmount = this.m_EconomyExtensions[i].OnUpdateMoneyAmount(internalCashAmount);
		}
		return internalCashAmount;
	}

	/// <summary>
	/// Returns true if any extension sets OverrideDefaultPeekResource. Every extension still
	/// filters the amount, including those after one that claims the override.
	/// </summary>
	public bool OnPeekResource(EconomyManager.Resource resource, ref int amount)
	{
		bool overrideVanillaPeek = false;

		for (int i = 0; i < this.m_EconomyExtensions.Count; i++)
		{
			var extension = this.m_EconomyExtensions[i];
			if (extension.OverrideDefaultPeekResource)
			{
				// We don't break incase another mod wants to override defaultpeekresource
				overrideVanillaPeek = true;
			}

			// Each extension gets the amount as left by the previous one, not the original value.
			amount = extension.OnPeekResource(Convert(resource), amount);
		}

		return overrideVanillaPeek;
	}


	/// <summary>
	/// The service, subservice and level are passed through unchanged; only the amount is threaded
	/// through the chain.
	/// </summary>
	public void OnFetchResource(EconomyManager.Resource resource, ref int amount, ItemClass.Service service, ItemClass.SubService subService, ItemClass.Level level)
	{
		for (int i = 0; i < this.m_EconomyExtensions.Count; i++)
		{
			amount = this.m_EconomyExtensions[i].OnFetchResource(Convert(resource), amount, service, subService, level);
		}
	}

	public void OnAddResource(EconomyManager.Resource resource, ref int amount, ItemClass.Service service, ItemClass.SubService subService, ItemClass.Level level)
	{
		for (int i = 0; i < this.m_EconomyExtensions.Count; i++)
		{
			amount = this.m_EconomyExtensions[i].OnAddResource(Convert(resource), amount, service, subService, level);
		}
	}

	public void OnGetConstructionCost(ref int amount, ItemClass.Service service, ItemClass.SubService subService, ItemClass.Level level)
	{
		for (int i = 0; i < this.m_EconomyExtensions.Count; i++)
		{
			amount = this.m_EconomyExtensions[i].OnGetConstructionCost(amount, service, subService, level);
		}
	}

	public void OnGetMaintenanceCost(ref int amount, ItemClass.Service service, ItemClass.SubService subService, ItemClass.Level level)
	{
		for (int i = 0; i < this.m_EconomyExtensions.Count; i++)
		{
			amount = this.m_EconomyExtensions[i].OnGetMaintenanceCost(amount, service, subService, level);
		}
	}

	/// <summary>
	/// constructionCost is the same for every extension, while relocationCost accumulates each
	/// one's result.
	/// </summary>
	public void OnGetRelocationCost(int constructionCost, ref int relocationCost, ItemClass.Service service, ItemClass.SubService subService, ItemClass.Level level)
	{
		for (int i = 0; i < this.m_EconomyExtensions.Count; i++)
		{
			relocationCost = this.m_EconomyExtensions[i].OnGetRelocationCost(constructionCost, relocationCost, service, subService, level);
		}
	}

	/// <summary>
	/// Same pattern: constructionCost is fixed and refundAmount is threaded through the extensions.
	/// </summary>
	public void OnGetRefundAmount(int constructionCost, ref int refundAmount, ItemClass.Service service, ItemClass.SubService subService, ItemClass.Level level)
	{
		for (int i = 0; i < this.m_EconomyExtensions.Count; i++)
		{
			refundAmount = this.m_EconomyExtensions[i].OnGetRefundAmount(constructionCost, refundAmount, service, subService, level);
		}
	}

	public long currentMoneyAmount
	{
		get
		{
			// Reads the manager's last cash amount; internalMoneyAmount below reads
			// InternalCashAmount instead.
			return m_economyManager.LastCashAmount;
		}
	}

	public long internalMoneyAmount
	{
		get
		{
			return m_economyManager.InternalCashAmount;
		}
	}
}
