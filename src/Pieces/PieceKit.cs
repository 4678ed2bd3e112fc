using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Hoard.Pure;
using Jotunn.Configs;
using UnityEngine;
using UnityEngine.Rendering;

namespace Hoard.Pieces
{
	/// <summary>
	/// Shared helpers for building Hoard pieces from cloned prefabs: the behaviour components a
	/// storage piece must not carry, requirement mapping and cost descriptions.
	/// </summary>
	static class PieceKit
	{
		public static bool Headless
		{
			// A Null graphics device means Unity is running without rendering, such as on a
			// dedicated server.
			get { return SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null; }
		}

		public static readonly Type[] Behaviours = {
			typeof(Container), typeof(CraftingStation), typeof(StationExtension),
			typeof(PrivateArea), typeof(ItemStand), typeof(ArmorStand), typeof(Door), typeof(Bed), typeof(Fireplace), typeof(Sign), typeof(TeleportWorld),
			typeof(Beehive), typeof(Smelter), typeof(Fermenter), typeof(CookingStation), typeof(Chair), typeof(Ladder) };

		// Destroys every listed behaviour on the prefab and its children, bar `keep`; returns the count.
		public static int Strip( GameObject go, Type keep = null )
		{
			int n = 0;
			foreach(Type t in Behaviours)
			{
				if(t == keep) continue;
				// The true argument includes inactive children, so disabled sub-objects are
				// stripped too.
				foreach(Component c in go.GetComponentsInChildren(t, true))
				{
					// Destroy would wait until the end of the frame. DestroyImmediate removes the
					// component before the prefab is registered.
					UnityEngine.Object.DestroyImmediate(c);
					n++;
				}
			}
			return n;
		}

		public static RequirementConfig[] Requirements( ConfigEntry<string> entry )
		{
			List<Cost> costs = Cfg.PieceCost(entry);
			RequirementConfig[] reqs = new RequirementConfig[costs.Count];
			for(int i = 0; i < costs.Count; i++)
				reqs[i] = new RequirementConfig(costs[i].Prefab, costs[i].Amount, 0, true);
			return reqs;
		}

		public static string Describe( Piece.Requirement[] reqs )
		{
			List<string> parts = new List<string>();
			foreach(Piece.Requirement r in reqs)
				parts.Add((r.m_resItem != null ? r.m_resItem.name : "?") + ":" + r.m_amount);
			return string.Join(", ", parts.ToArray());
		}

		public static string Describe( RequirementConfig[] reqs )
		{
			List<string> parts = new List<string>();
			foreach(RequirementConfig r in reqs) parts.Add(r.Item + ":" + r.Amount);
			// An empty list reads "free". The Piece.Requirement overload returns an empty string
			// instead.
			return parts.Count > 0 ? string.Join(", ", parts.ToArray()) : "free";
		}
	}
}
