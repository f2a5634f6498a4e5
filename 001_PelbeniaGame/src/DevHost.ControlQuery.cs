/*
 * Answers a control query line by its first argument, lowercased, with one switch branch per
 * subject. Each branch checks its argument count, reads live state from _main (area, world,
 * cameras, screens, interaction) and appends key=value lines to the reply, or calls reply.Fail
 * when what it needs is absent. Flags are written as 1 or 0 and numbers use the invariant culture,
 * so the output parses the same on any locale. Helpers given reply.Lines append directly, so their
 * lines fall in call order among these. A lone unmatched word goes to QueryProperties as an object
 * or property name.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json;
using Pelbenia.Core.Automation;
using Pelbenia.Core.Game;
using Pelbenia.Core.Resources;
using Pelbenia.Core.World;
using Pelbenia.Game.Automation;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Launcher;
using Pelbenia.Game.Rendering;
using Pelbenia.Game.World;
using Godot;

namespace Pelbenia.Game;

internal sealed partial class DevHost
{
	/// <summary>Report runtime state for a control <c>query</c> line.</summary>
	private void ControlQuery(ControlLine line, ControlReply reply)
	{
		// With no arguments the target is empty, which falls to the default branch; there
		// Args.Count is 0, not 1, so the usage FormatException is thrown.
		var target = line.Args.Count > 0 ? line.Args[0].ToLowerInvariant() : "";
		// Null whenever no area is loaded; branches that need a world either fail or, for world,
		// stop after the lines that don't depend on a module.
		var world = _main._area?.World;
		switch (target)
		{
			case "world":
				// The counts given to ExpectArgs include the subject word itself, so 1,1 means
				// query world takes nothing more.
				ExpectArgs(line, 1, 1, "query world");
				reply.Add($"loaded={(ControlState.Loaded ? 1 : 0)}");
				// A missing arrival reads as not arrived and no load screen, rather than failing.
				reply.Add($"arrived={((_main._arrival?.Arrived ?? false) ? 1 : 0)}");
				reply.Add($"load_screen={((_main._arrival?.LoadScreenUp ?? false) ? 1 : 0)}");
				reply.Add($"frame={ControlState.Frame}");
				reply.Add($"timescale={Engine.TimeScale.ToString(CultureInfo.InvariantCulture)}");
				// The "0" format rounds to whole frames, so 59.6 frames per second reports as
				// fps=60.
				reply.Add($"fps={Engine.GetFramesPerSecond().ToString("0", CultureInfo.InvariantCulture)}");
				reply.Add($"tree_paused={(_main.GetTree().Paused ? 1 : 0)}");
				reply.Add($"menu_open={((_main._screens?.Menu is { } menu && menu.IsOpen) ? 1 : 0)}");
				reply.Add($"fade_alpha={_main._fadeRect.Color.A.ToString("0.000", CultureInfo.InvariantCulture)}");
				reply.Add($"fade_held={(_main.FadeHeldByPanel ? 1 : 0)}");
				reply.Add($"summary_open={((_main._screens?.StatusSummary is { } sum && sum.IsOpen) ? 1 : 0)}");
				reply.Add($"tutorial_open={((_main._screens?.Tutorial is { } tut && tut.IsShowing) ? 1 : 0)}");
				reply.Add("music=" + (_main._areaAudio?.DescribeMusic() ?? "none"));
				// These two helpers append to reply.Lines themselves, so their lines land between
				// the flags above and the module lines below.
				_main.PointerQuery(reply.Lines);
				PromptText.Query(OpenPrompts.List(), reply.Lines);
				// Without a world the reply still carries everything above and ends with an empty
				// module= value instead of a failure.
				if (world is null)
				{
					reply.Add("module=");
					break;
				}
				ControlQueries.World(world, reply.Lines);
				// The area's room lighting.
				if (_main._area?.Lighting is { } roomLighting)
					reply.Add("room_lights=" + roomLighting.DescribeRoomLights());
				// The flare pass is found by its node name under the area root; when it is absent
				// the flares line is left out.
				if (_main._area?.Root.GetNodeOrNull<LensFlarePass>("LensFlares") is { } flares)
					reply.Add("flares=" + flares.Describe());
				break;
			case "minigame":
				ExpectArgs(line, 1, 1, "query minigame");
				if (world is null)
				{
					reply.Fail("no module loaded");
					break;
				}
				ControlQueries.MiniGame(world, reply.Lines);
				// The minigame camera hook and its pitch.
				if (_main._area?.MiniGame?.CameraHookLocal() is (var hook, var hookUp))
				{
					reply.Add("camerahook=" + hook.X.ToString("0.000", CultureInfo.InvariantCulture)
						+ "," + hook.Y.ToString("0.000", CultureInfo.InvariantCulture)
						+ "," + hook.Z.ToString("0.000", CultureInfo.InvariantCulture));
					// Pitch is asin of the hook's up-vector Z, in degrees: an up Z of 0.5 gives
					// 30.00. The clamp keeps float drift just past ±1 from producing NaN.
					reply.Add("camerahook_pitch=" + Mathf.RadToDeg(Mathf.Asin(
						Math.Clamp(hookUp.Z, -1f, 1f))).ToString("0.00", CultureInfo.InvariantCulture));
				}
				// The camera model's own lights.
				if (_main._area?.MiniGame?.CameraModelRoot is { } boltRoot
					&& _main._area.Lighting.DescribeLights(boltRoot) is { } boltLights)
					reply.Add("camera_lights=" + boltLights);
				// bolt_views is reported for any minigame view; only the per-board lights below
				// depend on the minigame type.
				if (_main._area?.MiniGame is { } mgView)
				{
					reply.Add($"bolt_views={mgView.BoltViews}");
					// The turret's per-board model lights.
					if (mgView.Game.Type == (int)Pelbenia.Core.World.MiniGames.MiniGameType.TSL)
						foreach (var (name, root) in mgView.ModelRoots())
							if (name.StartsWith("mg", StringComparison.OrdinalIgnoreCase)
								&& !name.StartsWith("mgf_sith", StringComparison.OrdinalIgnoreCase)
								&& _main._area.Lighting.DescribeLights(root) is { } mgLights)
								reply.Add($"lights_{name}={mgLights}");
				}
				break;
			case "camera":
				ExpectArgs(line, 1, 1, "query camera");
				// The orbit camera is read even while free look or the free camera is active;
				// those states are reported separately below.
				var cam = _main._cameras.Orbit;
				var boom = cam.Eye;
				var aimed = cam.Focus;
				reply.Add($"held={(cam.IsHeld ? 1 : 0)}");
				reply.Add("eye=" + ControlQueries.Format(boom));
				reply.Add("focus=" + ControlQueries.Format(aimed));
				// back is the horizontal eye-to-focus distance and up the vertical one: eye
				// (3,4,2) and focus (0,0,1) give back=5.000 and up=1.000.
				reply.Add("back=" + (new System.Numerics.Vector2(boom.X - aimed.X, boom.Y - aimed.Y)).Length()
					.ToString("0.000", CultureInfo.InvariantCulture));
				reply.Add("up=" + (boom.Z - aimed.Z).ToString("0.000", CultureInfo.InvariantCulture));
				// bearing is atan2(-dx, dy) in degrees of the eye's offset from the focus: an eye
				// due +Y of the focus gives 0.0, one due -X gives 90.0.
				reply.Add("bearing=" + Mathf.RadToDeg(Mathf.Atan2(-(boom.X - aimed.X), boom.Y - aimed.Y))
					.ToString("0.0", CultureInfo.InvariantCulture));
				reply.Add("view_heading=" + Mathf.RadToDeg(cam.ViewHeading).ToString("0.0", CultureInfo.InvariantCulture));
				reply.Add("view_pitch=" + cam.ViewPitch.ToString("0.00", CultureInfo.InvariantCulture));
				reply.Add("view_tilt=" + cam.ViewTilt.ToString("0.00", CultureInfo.InvariantCulture));
				// With no player view the position passed is null.
				reply.Add($"settled={(cam.SettledAt(_main._player?.Core.Position) ? 1 : 0)}");
				reply.Add($"mouse_look={(cam.MouseLook ? 1 : 0)}");
				reply.Add("pointer=" + Input.MouseMode.ToString().ToLowerInvariant());
				reply.Add($"freelook={(_main._cameras.InFreeLook ? 1 : 0)}");
				reply.Add($"freecam={(_main._cameras.Free.Current ? 1 : 0)}");
				// The free-look pitch, heading and eye are added only while free look is active.
				if (_main._cameras.InFreeLook)
				{
					reply.Add("freelook_pitch=" + _main._cameras.FreeLook.Pitch.ToString("0.00", CultureInfo.InvariantCulture));
					reply.Add("freelook_heading=" + _main._cameras.FreeLook.Heading.ToString("0.0", CultureInfo.InvariantCulture));
					reply.Add("freelook_eye=" + _main._cameras.FreeLook.EyeNode + " "
						+ ControlQueries.Format(GameSpace.ToGame(_main._cameras.FreeLook.GlobalPosition)));
				}
				reply.Add("wanted=" + cam.WantedDistance.ToString("0.000", CultureInfo.InvariantCulture));
				reply.Add($"death={(cam.Death is not null ? 1 : 0)}");
				// The death camera's details follow only when one is set, matching death=1 above.
				if (cam.Death is { } death)
				{
					reply.Add("death_target=" + cam.DeathTargetTag);
					reply.Add("death_orbit=" + death.Orbit.ToString("0.0", CultureInfo.InvariantCulture));
					reply.Add("death_look_height=" + death.LookHeight
						.ToString("0.000", CultureInfo.InvariantCulture));
					// The death camera's current distance from its look point.
					reply.Add("death_distance=" + System.Numerics.Vector3.Distance(death.Eye, death.LookPoint)
						.ToString("0.000", CultureInfo.InvariantCulture));
					reply.Add($"death_wall={(death.WallHit ? 1 : 0)}");
				}
				break;
			case "conversation":
				ExpectArgs(line, 1, 1, "query conversation");
				// The conversation may be null, with or without a world, and is passed on as it
				// is.
				ControlQueries.Conversation(world?.Conversation, reply.Lines);
				// The control-route status.
				_main._controlRouteStatus?.AddLines(reply.Lines);
				// return leaves the method just as break would, since nothing follows the switch.
				return;
			case "leader":
				ExpectArgs(line, 1, 1, "query leader");
				// The pattern fails both when no world is loaded and when the world has no leader;
				// both report the same failure.
				if (world?.Leader is not { } leader)
				{
					reply.Fail("no leader (no module loaded)");
					break;
				}
				ControlQueries.Object(leader, reply.Lines);
				// The player view's own position and facing.
				if (_main._player is { } view && GodotObject.IsInstanceValid(view) && view.Core == leader)
				{
					reply.Add("view_position=" + ControlQueries.Format(view.Position));
					reply.Add("view_facing=" + Mathf.RadToDeg(view.Facing)
						.ToString("0.0", CultureInfo.InvariantCulture));
					// The current animation, its overlays, and whether a path is in flight.
					reply.Add("view_animation=" + view.CurrentAnimation);
					reply.Add("view_overlays=" + view.OverlayNames);
					reply.Add($"has_path={(view.HasPath ? 1 : 0)}");
				}
				// A missing interaction or focus yields an empty value after the equals sign, not
				// an omitted line.
				reply.Add("focused=" + _main._interaction?.Focused?.Tag);
				reply.Add("focused_action=" + (_main._interaction?.Focused?.Action.ToString() ?? ""));
				reply.Add("hovered=" + _main._interaction?.Hovered?.Tag);
				// The focus probe: its point, screen position, frame and arrow angle.
				if (_main._screens?.Hud?.FocusProbe is (var focusPoint, var focusScreen, var focusFrame, var arrowDeg))
				{
					reply.Add("focus_point=" + ControlQueries.Format(GameSpace.ToGame(focusPoint)));
					reply.Add($"focus_screen={focusScreen.X.ToString("0", CultureInfo.InvariantCulture)},{focusScreen.Y.ToString("0", CultureInfo.InvariantCulture)}");
					reply.Add("focus_frame=" + focusFrame.Position.X.ToString("0", CultureInfo.InvariantCulture)
						+ "," + focusFrame.Position.Y.ToString("0", CultureInfo.InvariantCulture)
						+ "," + focusFrame.Size.X.ToString("0", CultureInfo.InvariantCulture)
						+ "," + focusFrame.Size.Y.ToString("0", CultureInfo.InvariantCulture)
						+ " arrow=" + arrowDeg.ToString("0", CultureInfo.InvariantCulture));
				}
				// The focus reticle and arrow as drawn.
				reply.Add("focus_reticle=" + (_main._screens?.Hud?.FocusReticleRect is { } reticle
					? reticle.Position.X.ToString("0", CultureInfo.InvariantCulture) + ","
					  + reticle.Position.Y.ToString("0", CultureInfo.InvariantCulture) + ","
					  + reticle.Size.X.ToString("0", CultureInfo.InvariantCulture)
					: "-"));
				reply.Add("focus_arrow=" + (_main._screens?.Hud?.FocusArrow is { } fArrow
					? fArrow.Rect.Position.X.ToString("0", CultureInfo.InvariantCulture) + ","
					  + fArrow.Rect.Position.Y.ToString("0", CultureInfo.InvariantCulture) + "@"
					  + fArrow.RotationDegrees.ToString("0", CultureInfo.InvariantCulture)
					: "-"));
				reply.Add($"cursor={_main._interaction?.Cursor ?? 0}");
				reply.Add("candidates=" + _main._interaction?.DescribeCandidates());
				break;
			case "object":
				// The arguments are the subject, the object tag and an optional comma-separated
				// node list, which also turns on the head bounds.
				ExpectArgs(line, 2, 3, "query object TAG [NODE,NODE...]");
				if (world is null) { reply.Fail("no module loaded"); break; }
				// Find is tried first. Failing that, a destroyed creature with the same tag,
				// compared ignoring case, is used while its model is still valid and visible, so a
				// dead body left on screen can still be queried. _main._area is non-null here
				// because world came from it.
				var found = ControlQueries.Find(world, line.Args[1])
					?? _main._area.Creatures.FirstOrDefault(v =>
						v.Core.Destroyed && string.Equals(v.Core.Tag, line.Args[1], StringComparison.OrdinalIgnoreCase)
							&& GodotObject.IsInstanceValid(v.Visual.Visual) && v.Visual.Visual.IsVisibleInTree())?.Core;
				if (found is null) { reply.Fail($"no object '{line.Args[1]}'"); break; }
				ControlQueries.Object(found, reply.Lines);
				// The light field is sampled at the object's position, raised along Z by
				// ReadHeight.
				_main._area.LightField?.Describe(found.Position + new System.Numerics.Vector3(0f, 0f,
					LightFieldView.ReadHeight(found)), reply.Lines);
				if (found is CreatureObject)
					reply.Add("view=" + (HasCreatureView(found) ? 1 : 0));
				if (found is CreatureObject && ViewCreatureLight(found) is { Length: > 0 } lightText)
					reply.Add("creature_light=" + lightText);
				if (ViewObjectLight(found) is { Length: > 0 } objLight)
					reply.Add("object_light=" + objLight);
				var placeableView = _main._area.Loader.PlaceableView(found);
				// Only a placeable view that has a model adds the animation lines.
				if (placeableView is { Visual: { } placeableModel })
				{
					// A placeable's animation state and model origin.
					reply.Add("stunt=" + (placeableView.InStunt ? 1 : 0));
					reply.Add("clip=" + placeableModel.CurrentAnimation);
					reply.Add("clip_time=" + placeableModel.CurrentTime.ToString("0.000", CultureInfo.InvariantCulture));
					reply.Add("undrawn_rule=" + (placeableModel.HoldsPoseWhenUndrawn ? 1 : 0));
					reply.Add("holding=" + (placeableModel.HoldingPose ? 1 : 0));
					reply.Add("model_origin=" + ControlQueries.Format(GameSpace.ToGame(placeableModel.GlobalPosition)));
					// The cutscenedummy line appears only when the model has a node of that name.
					if (placeableModel.NodeGlobalPosition("cutscenedummy") is { } cutsceneDummy)
						reply.Add("cutscenedummy=" + ControlQueries.Format(GameSpace.ToGame(cutsceneDummy)));
				}
				// A non-creature's view, when one exists.
				if (!(found is CreatureObject) && (_main._area.Loader.PlaceableVisual(found)
					?? _main._area.Loader.InteractableFor(found)?.Visual) is { } pickedView
					&& GodotObject.IsInstanceValid(pickedView))
				{
					var at = GameSpace.ToGame(pickedView.GlobalPosition);
					reply.Add("view_origin=" + ControlQueries.Format(at));
					// The floor height under the view's origin.
					reply.Add("floor=" + world.FloorHeight(new System.Numerics.Vector2(at.X, at.Y), at.Z)
						.ToString("0.000", CultureInfo.InvariantCulture));
					if (_main._area.Lighting.DescribeLights(pickedView) is { } placedLights)
						reply.Add("lights=" + placedLights);
					if (_main._area.Lighting.BumpLightName(pickedView) is { } bumpLight)
						reply.Add("bump_light=" + bumpLight);
					// The lowest world vertex of the view's meshes, the mesh it belongs to, and the floor under it.
					if (LowestVertex(pickedView) is (var lowest, var mesh))
					{
						reply.Add("view_lowest=" + lowest.X.ToString("0.000", CultureInfo.InvariantCulture)
							+ "," + lowest.Y.ToString("0.000", CultureInfo.InvariantCulture)
							+ "," + lowest.Z.ToString("0.000", CultureInfo.InvariantCulture));
						reply.Add("view_lowest_mesh=" + mesh);
						reply.Add("view_lowest_floor=" + world.FloorHeight(
								new System.Numerics.Vector2(lowest.X, lowest.Y), at.Z)
							.ToString("0.000", CultureInfo.InvariantCulture));
					}
				}
				// The creature views of the object.
				foreach (var creatureView in _main._area.Creatures)
				{
					if (creatureView.Core != found) continue;
					if (GodotObject.IsInstanceValid(creatureView.Visual.Visual)
						&& _main._area.Lighting.DescribeLights(creatureView.Visual.Visual) is { } viewLights)
						reply.Add("lights=" + viewLights);
					if (GodotObject.IsInstanceValid(creatureView.Visual.Visual)
						&& _main._area.Lighting.BumpLightName(creatureView.Visual.Visual) is { } bumpLightC)
						reply.Add("bump_light=" + bumpLightC);
					// The up axis after the ground tilt.
					var upAxis = System.Numerics.Vector3.Transform(System.Numerics.Vector3.UnitZ, creatureView.Visual.GroundTilt);
					reply.Add("view_up=" + ControlQueries.Format(upAxis));
					reply.Add("view_tilt=" + Mathf.RadToDeg(MathF.Acos(Math.Clamp(upAxis.Z, -1f, 1f)))
						.ToString("0.0", CultureInfo.InvariantCulture));
					reply.Add("view_facing=" + Mathf.RadToDeg(creatureView.Visual.Facing)
						.ToString("0.0", CultureInfo.InvariantCulture));
					// The remaining model reads need the Godot node alive; a freed model leaves
					// only the lines above.
					if (GodotObject.IsInstanceValid(creatureView.Visual.Visual))
					{
						reply.Add("view_clip=" + creatureView.Visual.Visual.CurrentAnimation);
						reply.Add("view_rate=" + creatureView.Visual.Visual.PlaybackRate
							.ToString("0.00", CultureInfo.InvariantCulture));
						reply.Add("view_visible=" + (creatureView.Visual.Visual.IsVisibleInTree() ? 1 : 0));
						reply.Add("view_hidden_by=" + HiddenBy(creatureView.Visual.Visual));
						// The stealth, hologram and ghost draw flags.
						reply.Add("view_stealth_draw=" + (creatureView.Visual.Visual.StealthDraw ? 1 : 0));
						reply.Add("view_hologram=" + (creatureView.Visual.Hologram ? 1 : 0));
						reply.Add("view_ghost=" + (creatureView.Visual.Ghost ? 1 : 0));
						// The 0.## format drops trailing zeros, so a haze of 0.5 prints as 0.5; -
						// when the view is not a ghost.
						reply.Add("view_ghost_haze=" + (creatureView.Visual.Ghost
							? creatureView.Visual.GhostHaze.ToString("0.##", CultureInfo.InvariantCulture)
							: "-"));
						reply.Add("view_blend=" + creatureView.Visual.Visual.TopBlendWeight
							.ToString("0.00", CultureInfo.InvariantCulture));
						// The pose bookkeeping: a pending pose, and whether an undrawn instance holds it.
						reply.Add("view_pose_pending=" + (creatureView.Visual.Visual.PosePending ? 1 : 0));
						reply.Add("view_undrawn_rule=" + (creatureView.Visual.Visual.HoldsPoseWhenUndrawn ? 1 : 0));
						reply.Add("view_holding=" + (creatureView.Visual.Visual.HoldingPose ? 1 : 0));
						// The dangly-mesh count and its displacement, with the model's name.
						var (danglyCount, danglyOffset) = creatureView.Visual.Visual.DanglyState();
						reply.Add("view_model=" + creatureView.Visual.Visual.Model.Name);
						reply.Add("view_dangly=" + danglyCount.ToString(CultureInfo.InvariantCulture));
						// The offset is scaled by 1000 for the _mm key: 0.0123 becomes 12.30.
						reply.Add("view_dangly_offset_mm=" + (danglyOffset * 1000f)
							.ToString("0.00", CultureInfo.InvariantCulture));
						reply.Add("view_transparency=" + MaxTransparency(creatureView.Visual.Visual)
							.ToString("0.00", CultureInfo.InvariantCulture));
						var at = GameSpace.ToGame(creatureView.Visual.Visual.GlobalPosition);
						reply.Add("view_origin=" + ControlQueries.Format(at));
						// The floor height under the view's origin.
						reply.Add("floor=" + world.FloorHeight(new System.Numerics.Vector2(at.X, at.Y), at.Z)
							.ToString("0.000", CultureInfo.InvariantCulture));
						// The lowest world vertex of the view's meshes and the floor under it.
						if (LowestVertex(creatureView.Visual.Visual) is (var lowest, var mesh))
						{
							reply.Add("view_lowest=" + lowest.X.ToString("0.000", CultureInfo.InvariantCulture)
								+ "," + lowest.Y.ToString("0.000", CultureInfo.InvariantCulture)
								+ "," + lowest.Z.ToString("0.000", CultureInfo.InvariantCulture));
							reply.Add("view_lowest_mesh=" + mesh);
							reply.Add("view_lowest_floor=" + world.FloorHeight(
									new System.Numerics.Vector2(lowest.X, lowest.Y), at.Z)
								.ToString("0.000", CultureInfo.InvariantCulture));
						}
						if (creatureView.Visual.Visual.NodeGlobalPosition("rootdummy") is { } rootDummy)
							reply.Add("view_rootdummy=" + ControlQueries.Format(GameSpace.ToGame(rootDummy)));
						// The clip's current playback time.
						reply.Add("view_clip_time=" + creatureView.Visual.Visual.CurrentTime.ToString("0.000", CultureInfo.InvariantCulture));
						// Head bounds and node positions are added only when a node list was
						// given.
						if (line.Args.Count > 2
							&& creatureView.Visual.HeadBounds is (var minBound, var maxBound))
							reply.Add("view_head_bounds=" + minBound.X.ToString("0.000", CultureInfo.InvariantCulture) + ","
								+ minBound.Y.ToString("0.000", CultureInfo.InvariantCulture) + ","
								+ minBound.Z.ToString("0.000", CultureInfo.InvariantCulture) + ".."
								+ maxBound.X.ToString("0.000", CultureInfo.InvariantCulture) + ","
								+ maxBound.Y.ToString("0.000", CultureInfo.InvariantCulture) + ","
								+ maxBound.Z.ToString("0.000", CultureInfo.InvariantCulture));
						if (line.Args.Count > 2 && creatureView.Visual.Visual is { } boneView)
						{
							// Each named node's position in the skeleton's own space.
							var skeletonInverse = boneView.Skeleton.GlobalTransform.AffineInverse();
							foreach (var nodeName in line.Args[2].Split(','))
							{
								// Each name is looked up on the model first, then on its
								// followers, taking the first that has it; a name found on none is
								// skipped with no line.
								var position = boneView.NodeGlobalPosition(nodeName)
									?? boneView.Followers.Select(f => f.NodeGlobalPosition(nodeName))
										.FirstOrDefault(p => p.HasValue);
								if (position is null) continue;
								var local = skeletonInverse * position.Value;
								reply.Add("view_node_" + nodeName + "=" + local.X.ToString("0.000", CultureInfo.InvariantCulture)
									+ "," + local.Y.ToString("0.000", CultureInfo.InvariantCulture)
									+ "," + local.Z.ToString("0.000", CultureInfo.InvariantCulture));
								// The bone's Z axis in its global pose.
								if (boneView.FindBone(nodeName) is var boneIndex && boneIndex >= 0)
								{
									// Vector3.Back is +Z in Godot, so this is the bone's Z axis in
									// its skeleton-space global pose; a negative bone index skips
									// this part.
									var restZ = boneView.Skeleton.GetBoneGlobalPose(boneIndex).Basis * Vector3.Back;
									reply.Add("view_node_" + nodeName + "_z=" + restZ.X.ToString("0.00", CultureInfo.InvariantCulture)
										+ "," + restZ.Y.ToString("0.00", CultureInfo.InvariantCulture)
										+ "," + restZ.Z.ToString("0.00", CultureInfo.InvariantCulture));
									// Every node held by a bone attachment on this bone: its position and Z axis
									// in the skeleton's space.
									foreach (var attach in boneView.Skeleton.GetChildren().OfType<BoneAttachment3D>())
									{
										// Only attachments that follow this bone are listed.
										if (attach.BoneIdx != boneIndex) continue;
										foreach (var held in attach.GetChildren().OfType<Node3D>())
										{
											// The axis uses the bases only, so it stays a
											// direction; the tip uses the full inverse transform,
											// so it includes the translation.
											var heldAxis = skeletonInverse.Basis * held.GlobalBasis * Vector3.Back;
											var heldTip = skeletonInverse * held.GlobalPosition;
											reply.Add("view_node_" + nodeName + "_held=" + held.Name
												+ "@" + heldTip.X.ToString("0.000", CultureInfo.InvariantCulture)
												+ "," + heldTip.Y.ToString("0.000", CultureInfo.InvariantCulture)
												+ "," + heldTip.Z.ToString("0.000", CultureInfo.InvariantCulture)
												+ " z=" + heldAxis.X.ToString("0.00", CultureInfo.InvariantCulture)
												+ "," + heldAxis.Y.ToString("0.00", CultureInfo.InvariantCulture)
												+ "," + heldAxis.Z.ToString("0.00", CultureInfo.InvariantCulture));
										}
									}
								}
							}
						}
					}
				}
				break;
			case "perceived":
				ExpectArgs(line, 1, 1, "query perceived");
				if (world is null)
				{
					reply.Fail("no module loaded");
					break;
				}
				ControlQueries.Perceived(world, reply.Lines);
				break;
			case "launcher":
				ExpectArgs(line, 1, 1, "query launcher");
				// The in-game launcher, or the standalone launcher's own window.
				if (_main._launcher is null && _main._standaloneWindow is { } standaloneWindow)
				{
					standaloneWindow.Describe(reply.Lines);
					break;
				}
				if (_main._launcher is null)
				{ reply.Fail("the launcher isn't shown"); break; }
				_main._launcher.Describe(reply.Lines);
				break;
			case "control":
				// control and gui share QueryGui and differ only in the control flag; no argument
				// count is checked here.
				QueryGui(line, reply, control: true);
				break;
			case "gui":
				QueryGui(line, reply, control: false);
				break;
			case "inventory":
				ExpectArgs(line, 2, 3, "query inventory TAG [ITEMTAG]");
				if (world is null) { reply.Fail("no module loaded"); break; }
				if (ControlQueries.Find(world, line.Args[1]) is not { } holder)
				{ reply.Fail($"no object '{line.Args[1]}'"); break; }
				if (!ControlQueries.Inventory(world, holder, line.Args.Count > 2 ? line.Args[2] : null, reply.Lines))
				{ reply.Fail($"{line.Args[1]} has no item '{line.Args[2]}'"); break; }
				break;
			case "rumble":
				// The force-feedback state.
				ExpectArgs(line, 1, 1, "query rumble");
				reply.Lines.AddRange(_main.RumbleLines());
				break;
			case "memory":
				// A memory inventory; the optional `gc` qualifier collects first.
				ExpectArgs(line, 1, 9, "query memory [gc] [orphans] [wrappers] [uniforms] [textures] [caches] [shaderkeys] [path=TYPE]");
				var qualifiers = line.Args.Skip(1).ToList();
				QueryMemory(qualifiers.Any(a => a.Equals("gc", StringComparison.OrdinalIgnoreCase)),
					qualifiers.Any(a => a.Equals("orphans", StringComparison.OrdinalIgnoreCase)),
					qualifiers.Any(a => a.Equals("wrappers", StringComparison.OrdinalIgnoreCase)), reply);
				if (qualifiers.Any(a => a.Equals("uniforms", StringComparison.OrdinalIgnoreCase))) AddInstanceUniforms(reply);
				// `textures` adds the texture usage and whether the effect buffers are held.
				if (qualifiers.Any(a => a.Equals("textures", StringComparison.OrdinalIgnoreCase)))
				{
					AddTextureUsage(reply);
					// The effect-buffer line needs a scene; without one only the texture usage is
					// added.
					if (_main._scene is { } monitoredScene)
						reply.Add("fx_buffers stealth_copy=" + (monitoredScene.StealthDistortion.HoldsCopy ? "held" : "free")
							+ " motionblur=" + (monitoredScene.MotionBlur.HoldsTextures ? "held" : "free"));
				}
				if (qualifiers.Any(a => a.Equals("caches", StringComparison.OrdinalIgnoreCase))) AddSharedCaches(reply);
				// `shaderkeys` lists every shared shader key; `path=TYPE` finds the owning path of one type.
				if (qualifiers.Any(a => a.Equals("shaderkeys", StringComparison.OrdinalIgnoreCase)))
					foreach (var spec in MaterialFactory.SharedShaderKeys())
						reply.Add("shaderkey=" + spec);
				// Only the first path= qualifier is used; its value is the text after the prefix.
				var pathQualifier = qualifiers.FirstOrDefault(
					a => a.StartsWith("path=", StringComparison.OrdinalIgnoreCase));
				if (pathQualifier is not null)
					reply.Add("path=" + LeakPath.Find(_main, pathQualifier["path=".Length..]));
				break;
			case "frameorder":
				// The node-group order table; the optional `physics` qualifier adds the physics order, and
				// `file=PATH` writes the order lines to a file.
				ExpectArgs(line, 1, 3, "query frameorder [physics] [file=PATH]");
				var frameQualifiers = line.Args.Skip(1).ToList();
				var orderReadout = FrameOrder.Read(_main.GetTree().Root, _main,
					frameQualifiers.Any(a => a.Equals("physics", StringComparison.OrdinalIgnoreCase)));
				reply.Add("nodes=" + orderReadout.Entries.Count);
				// groups counts distinct (GroupOrder, GroupIndex) pairs, so entries sharing both
				// count once.
				reply.Add("groups=" + orderReadout.Entries.Select(e => (e.GroupOrder, e.GroupIndex))
					.Distinct().Count());
				reply.Add("duplicates=" + (orderReadout.DuplicateGroups.Count == 0
					? "none" : string.Join("; ", orderReadout.DuplicateGroups)));
				reply.Add("unanchored=" + (orderReadout.Unanchored.Count == 0
					? "none" : string.Join(", ", orderReadout.Unanchored)));
				// The root's, main's and the area root's child lists.
				reply.Add("children.root=" + FrameOrder.Children(_main.GetTree().Root));
				reply.Add("children.main=" + FrameOrder.Children(_main));
				if (_main._area?.Root is { } areaRoot && GodotObject.IsInstanceValid(areaRoot))
					reply.Add("children.area=" + FrameOrder.Children(areaRoot));
				var runIndex = 0;
				// Runs are numbered from 0 in the order FrameOrder.Runs yields them.
				foreach (var run in FrameOrder.Runs(orderReadout, 3))
					reply.Add("run." + runIndex++ + "=" + run);
				// The file is written before the checks below, so it is saved even when the reply
				// fails; WriteAllLines replaces any existing file.
				if (frameQualifiers.FirstOrDefault(a => a.StartsWith("file=", StringComparison.OrdinalIgnoreCase))
					is { } fileQualifier)
					File.WriteAllLines(fileQualifier["file=".Length..], FrameOrder.Lines(orderReadout));
				// A failed check still keeps every line above; when both problems exist, the
				// message names only the duplicate groups.
				if (orderReadout.DuplicateGroups.Count > 0 || orderReadout.Unanchored.Count > 0)
				{ reply.Fail("frame order: "
					+ (orderReadout.DuplicateGroups.Count > 0 ? "process groups share an order"
					: "nodes outside the FrameOrder table")); break; }
				break;
			default:
				{
					// Any other single word is taken as an object or OBJECT.PROP name; two or more
					// words, or none, throw the usage text.
					if (line.Args.Count != 1)
						throw new FormatException("usage: query leader | object TAG | inventory TAG [ITEMTAG] | "
							+ "conversation | world | perceived | minigame | camera | control [GUI/]TAG[#N] | "
							+ "gui [NAME] | rumble | memory [gc] [orphans] [wrappers] [uniforms] [textures] [caches] "
							+ "[shaderkeys] [path=TYPE] | frameorder [physics] [file=PATH] | OBJECT | "
							+ "OBJECT.PROP");
					QueryProperties(world, line.Args[0], reply);
				}
				break;
		}
	}
}
