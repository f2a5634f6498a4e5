using System;
using Godot;
using Godot.Collections;
using Pelbenia.Core.Diagnostics;
using static Godot.RenderingDevice;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// The ambient-occlusion compositor effect. After the transparent stage, prep rebuilds the view depth
/// from the frame's depth and tags each pixel's class from the object and light masks. The occlusion
/// pass then samples a spiral around each pixel, turned by interleaved gradient noise per pixel and
/// weighted by the receiving class's shares. A depth-aware blur smooths the result and stores the share
/// of the frame to take away. After the glow, apply subtracts that share from the frame.
/// </summary>
public partial class AmbientOcclusionPass : CompositorEffect
{
    const int Group = 8;

    RenderingDevice _rd;
    Rid _sampler;
    Rid _prepShader, _prepPipeline, _prepMsShader, _prepMsPipeline;
    Rid _aoShader, _aoPipeline, _blurShader, _blurPipeline, _applyShader, _applyPipeline;
    Rid _captureShader, _capturePipeline, _finalShader, _finalPipeline, _classShader, _classPipeline;
    Rid _opaqueShader, _opaquePipeline, _opaqueMsShader, _opaqueMsPipeline;
    Rid _seedShader, _seedPipeline;
    Rid _objectCaptureShader, _objectCapturePipeline, _captureSingleShader, _captureSinglePipeline;
    long _seedFormat;
    Rid _seedTarget;
    Rid _seedFramebuffer;
    Rid _depth, _kind, _maskStandIn, _ao, _aoBlur, _base, _class, _mask, _opaque;
    bool _applyPending;
    bool _opaqueFresh;
    Vector2I _size;
    Vector2I _maskSize;
    Vector2I _maskLightSize;
    Rid _maskLight;
    bool _lightApart;
    bool _failed;
    Rid _classBound;
    int _maskFresh;

    readonly ComputeUniformSet _prepSet = new(1), _prepMsSet = new(1), _aoSet = new(1), _classSet = new(1), _blurSet = new(1), _finalSet = new(1);
    readonly ComputeUniformSet _opaqueSet = new(0), _opaqueMsSet = new(0), _applySet = new(1), _captureSet = new(1), _captureSingleSet = new(1), _objectCaptureSet = new(1);
    readonly byte[] _prepPush = new byte[32];
    readonly byte[] _aoPush = new byte[96];
    readonly byte[] _blurPush = new byte[16];
    readonly byte[] _capturePush = new byte[16];

    const string ObjectCaptureCode = @"#version 450
layout(local_size_x = 8, local_size_y = 8, local_size_z = 1) in;
layout(set = 0, binding = 0) uniform sampler2D depth_sampler;
layout(set = 0, binding = 1) uniform sampler2D color_sampler;
layout(rgba32f, set = 0, binding = 2) uniform restrict image2D mask_img;
layout(push_constant, std430) uniform Params { ivec2 size; int pad0; int pad1; } p;
void main() {
    ivec2 xy = ivec2(gl_GlobalInvocationID.xy);
    if (xy.x >= p.size.x || xy.y >= p.size.y)
        return;
    vec4 m = imageLoad(mask_img, xy);
    float d = texelFetch(depth_sampler, xy, 0).x;
    vec3 c = texelFetch(color_sampler, xy, 0).rgb;
    float k = floor(c.r + 0.5);
    m.rgb = vec3(0.0);
    if (d > 0.0 && k >= 1.0 && k <= 3.0 && abs(c.r - k) < 0.05 && abs(c.g - (10.0 - k)) < 0.05 && abs(c.b - 20.0) < 0.05)
        m[int(k) - 1] = d;
    imageStore(mask_img, xy, m);
}";

    const string CaptureCode = @"#version 450
layout(local_size_x = 8, local_size_y = 8, local_size_z = 1) in;
#define SINGLE 0
layout(set = 0, binding = 0) uniform sampler2D depth_sampler;
#if SINGLE
layout(r32f, set = 0, binding = 1) uniform restrict writeonly image2D mask_img;
#else
layout(rgba32f, set = 0, binding = 1) uniform restrict image2D mask_img;
#endif
layout(push_constant, std430) uniform Params { ivec2 size; int channel; int pad; } p;
void main() {
    ivec2 xy = ivec2(gl_GlobalInvocationID.xy);
    if (xy.x >= p.size.x || xy.y >= p.size.y)
        return;
    #if SINGLE
    imageStore(mask_img, xy, vec4(texelFetch(depth_sampler, xy, 0).x));
    #else
    vec4 m = imageLoad(mask_img, xy);
    m[p.channel] = texelFetch(depth_sampler, xy, 0).x;
    imageStore(mask_img, xy, m);
    #endif
}";

    const string PrepCode = @"#version 450
#define MS 0
layout(local_size_x = 8, local_size_y = 8, local_size_z = 1) in;
#if MS
layout(set = 0, binding = 0) uniform sampler2DMS depth_sampler;
#else
layout(set = 0, binding = 0) uniform sampler2D depth_sampler;
#endif
layout(r32f, set = 0, binding = 1) uniform restrict writeonly image2D depth_out;
layout(set = 0, binding = 2, std140) uniform SceneDataBlock { mat4 projection_matrix; mat4 inv_projection_matrix; } scene;
layout(rgba32f, set = 0, binding = 3) uniform restrict readonly image2D mask_img;
layout(set = 0, binding = 4) uniform sampler2D light_tex; // the light sources' depth: mask_img's a, or an image of its own (flags 4: its r)
layout(r8ui, set = 0, binding = 5) uniform restrict writeonly uimage2D kind_out;
layout(push_constant, std430) uniform Params { ivec2 size; ivec2 mask_size; int fresh; int flags; ivec2 light_size; } p;
VIEW_POS
float light_depth(ivec2 t) {
    vec4 l = texelFetch(light_tex, clamp(t, ivec2(0), p.light_size - 1), 0);
    return (p.flags & 4) != 0 ? l.r : l.a;
}
void main() {
    ivec2 xy = ivec2(gl_GlobalInvocationID.xy);
    if (xy.x >= p.size.x || xy.y >= p.size.y)
        return;
    float d = texelFetch(depth_sampler, xy, 0).x;
    vec2 ndc = (vec2(xy) + 0.5) / vec2(p.size) * 2.0 - 1.0;
    vec3 P = view_pos(xy, d);
    float kind = d > 0.0 ? 1.0 : 0.0;
    if (d > 0.0 && p.mask_size.x > 0) {
        vec2 fm = (vec2(xy) + 0.5) * vec2(p.mask_size) / vec2(p.size);
        ivec2 m = clamp(ivec2(fm), ivec2(0), p.mask_size - 1);
        vec4 dm = imageLoad(mask_img, m);
        float best = 0.02 + 0.01 * abs(P.z);
        float tolerance = best;
        int front = -1; // the class whose mask surface lies in front of the frame's
        for (int c = 0; c < 3; c++) {
            if ((p.fresh & (1 << c)) == 0 || dm[c] <= 0.0)
                continue;
            vec4 vm = scene.inv_projection_matrix * vec4(ndc, dm[c], 1.0);
            float dz = abs(vm.z / vm.w - P.z);
            if (dz <= best) {
                best = dz;
                kind = 3.0 + float(c);
            }
            if (vm.z / vm.w - P.z > tolerance)
                front = c;
        }
        // A mask at a lower resolution (view.aomask half, research/ambient-occlusion.md 13): where the texel the
        // pixel falls in matched nothing, the three others of the 2x2 texels around the pixel's centre are matched
        // too (the nearest depth match winning), so an object's edge keeps the pixels the coarser grid put outside
        // it; the front class excluded as below.
        if ((p.flags & 1) != 0 && kind == 1.0) {
            ivec2 b = ivec2(floor(fm - 0.5));
            for (int j = 0; j < 4; j++) {
                ivec2 t = clamp(b + ivec2(j & 1, j >> 1), ivec2(0), p.mask_size - 1);
                if (t == m)
                    continue;
                vec4 dn = imageLoad(mask_img, t);
                for (int c = 0; c < 3; c++) {
                    if ((p.fresh & (1 << c)) == 0 || c == front || dn[c] <= 0.0)
                        continue;
                    vec4 vm = scene.inv_projection_matrix * vec4(ndc, dn[c], 1.0);
                    float dz = abs(vm.z / vm.w - P.z);
                    if (dz <= best) {
                        best = dz;
                        kind = 3.0 + float(c);
                    }
                }
            }
        }
        // The object mask keeps only the frontmost object surface (AmbientOcclusionMask): where it lies in front of
        // the frame's (a silhouette pixel whose depth sample, sample 0 with MSAA, fell on what is behind the
        // object), the surface behind is another class's or the world's, as a mask of each class gave it at the
        // pixel's centre: the classes frontmost at the pixels around stand in for it, the nearest match winning.
        if (front >= 0 && kind == 1.0) {
            for (int dy = -1; dy <= 1; dy++) {
                for (int dx = -1; dx <= 1; dx++) {
                    if (dx == 0 && dy == 0)
                        continue;
                    vec4 dn = imageLoad(mask_img, clamp(m + ivec2(dx, dy), ivec2(0), p.mask_size - 1));
                    for (int c = 0; c < 3; c++) {
                        if ((p.fresh & (1 << c)) == 0 || c == front || dn[c] <= 0.0)
                            continue;
                        vec4 vm = scene.inv_projection_matrix * vec4(ndc, dn[c], 1.0);
                        float dz = abs(vm.z / vm.w - P.z);
                        if (dz <= best) {
                            best = dz;
                            kind = 3.0 + float(c);
                        }
                    }
                }
            }
        }
        // A light source (the fourth mask) frontmost here: + 10, never occluded (at a lower resolution, the texel
        // the pixel falls in: the 2x2 texels around it grew the exempt rims, research/ambient-occlusion.md 13).
        if ((p.fresh & 8) != 0) {
            float dl = light_depth(ivec2((vec2(xy) + 0.5) * vec2(p.light_size) / vec2(p.size)));
            if (dl > 0.0) {
                vec4 ve = scene.inv_projection_matrix * vec4(ndc, dl, 1.0);
                if (abs(ve.z / ve.w - P.z) <= tolerance)
                    kind += 10.0;
            }
        }
    }
    // The packed depth: the raw depth, negated for an object pixel (the taps' only question about the class), 0 the
    // sky; the class code beside it.
    imageStore(depth_out, xy, vec4(mod(kind, 10.0) > 2.5 ? -d : d));
    imageStore(kind_out, xy, uvec4(uint(kind)));
}";

    const string ViewPosCode = @"vec3 view_pos(ivec2 t, float d) {
    vec2 ndc = (vec2(t) + 0.5) / vec2(p.size) * 2.0 - 1.0;
    vec4 v = scene.inv_projection_matrix * vec4(ndc, d, 1.0);
    return v.xyz / v.w;
}";

    const string AoCode = @"#version 450
#define CLASS_ONLY 0
layout(local_size_x = 8, local_size_y = 8, local_size_z = 1) in;
layout(r32f, set = 0, binding = 0) uniform restrict readonly image2D depth_img;
layout(r32f, set = 0, binding = 1) uniform restrict writeonly image2D ao_out;
#if CLASS_ONLY
layout(r32f, set = 0, binding = 2) uniform restrict writeonly image2D class_out;
#else
layout(r32f, set = 0, binding = 2) uniform restrict readonly image2D class_img; // the class pass's (view.aoshow class)
#endif
layout(r8ui, set = 0, binding = 3) uniform restrict readonly uimage2D kind_img;
layout(set = 0, binding = 4, std140) uniform SceneDataBlock { mat4 projection_matrix; mat4 inv_projection_matrix; } scene;
layout(push_constant, std430) uniform Params {
    ivec2 size; float pixels_per_unit; float radius; float strength; float bias; int floor_rule; int pad0;
    float max_px; float fade_start; float fade_end; float pad1;
    vec4 up;
    float share_creature; float share_door; float share_placeable; float share_wall;
    float share_floor; float share_ceiling; float pad3; float pad4;
} p;
#define SAMPLES 16
#define TURNS 7.0

VIEW_POS
// The position at texel t (clamped) and w: 0 sky, 1 world, 3 an object (the packed depth's sign).
vec4 pos(ivec2 t) {
    t = clamp(t, ivec2(0), p.size - 1);
    float s = imageLoad(depth_img, t).r;
    return vec4(view_pos(t, abs(s)), s == 0.0 ? 0.0 : (s < 0.0 ? 3.0 : 1.0));
}

void main() {
    ivec2 xy = ivec2(gl_GlobalInvocationID.xy);
    if (xy.x >= p.size.x || xy.y >= p.size.y)
        return;
    vec4 c = pos(xy);
    c.w = float(imageLoad(kind_img, xy).r % 10u); // the class without the light-source flag (+10): 0 sky, 1 world, 3-5 an object class
    vec3 P = c.xyz;
    float dist = -P.z;
    if (c.w == 0.0 || dist <= 0.0) {
        #if CLASS_ONLY
        imageStore(class_out, xy, vec4(0.0));
        #else
        imageStore(ao_out, xy, vec4(1.0));
        #endif
        return;
    }
    // The face normal from the nearer neighbour on each axis (the low-poly faces stay flat).
    vec4 l = pos(xy - ivec2(1, 0)), r = pos(xy + ivec2(1, 0)), u = pos(xy - ivec2(0, 1)), d = pos(xy + ivec2(0, 1));
    vec3 dx = (r.w > 0.0 && (l.w == 0.0 || abs(r.z - P.z) < abs(P.z - l.z))) ? r.xyz - P : P - l.xyz;
    vec3 dy = (d.w > 0.0 && (u.w == 0.0 || abs(d.z - P.z) < abs(P.z - u.z))) ? d.xyz - P : P - u.xyz;
    vec3 N = normalize(cross(dx, dy));
    if (dot(N, -P) < 0.0)
        N = -N;
    // The receiving class's shares, (by objects, by the world): an object's by its mask; the world's by its normal
    // against up (within ~45 degrees: a floor, its seams with the room taking the wall share; facing down: a ceiling).
    // Class codes for view.aoshow class: 1 wall, 2 floor, 3 ceiling, 4 creature, 5 door, 6 placeable.
    vec2 share;
    float kind;
    float facing = dot(N, p.up.xyz);
    if (c.w > 4.5) {
        share = vec2(p.share_placeable); kind = 6.0;
    } else if (c.w > 3.5) {
        share = vec2(p.share_door); kind = 5.0;
    } else if (c.w > 2.5) {
        share = vec2(p.share_creature); kind = 4.0;
    } else if (facing > 0.7) {
        share = vec2(p.share_floor, p.share_wall); kind = 2.0;
    } else if (facing < -0.7) {
        share = vec2(p.share_ceiling); kind = 3.0;
    } else {
        share = vec2(p.share_wall); kind = 1.0;
    }
    #if CLASS_ONLY
    imageStore(class_out, xy, vec4(kind));
    return;
    #else
    // A floor's occlusion by room geometry (view.aofloor): 0 the wall share (the baked floor-to-wall seams, and room
    // furniture modelled into the room with them), 1 the floor share.
    if (kind == 2.0 && p.floor_rule == 1)
        share.y = share.x;
    #endif
    float rpx = min(p.radius * p.pixels_per_unit / dist, p.max_px);
    if (dist >= p.fade_end || rpx < 1.5 || (share.x <= 0.0 && share.y <= 0.0)) {
        imageStore(ao_out, xy, vec4(1.0));
        return;
    }
    // The radius the spiral really covers: where the pixel cap holds it (close-ups, ambient-occlusion.md 12), the
    // world radius shrinks with it, so the falloff and the normalisation are those of the disc sampled. Without it
    // every tap of a capped spiral lies in the inner part of the radius at nearly full weight and the occlusion
    // grows as the camera comes closer (a head on a pillow drew a black halo).
    float radius = min(p.radius, rpx * dist / p.pixels_per_unit);
    float r2 = radius * radius;
    // Interleaved gradient noise: a fixed per-pixel turn of the spiral (the blur takes it out).
    float angle0 = 6.2831853 * fract(52.9829189 * fract(dot(vec2(xy), vec2(0.06711056, 0.00583715))));
    vec2 sum = vec2(0.0); // by objects, by the world
    for (int i = 0; i < SAMPLES; i++) {
        float alpha = (float(i) + 0.5) / float(SAMPLES);
        float angle = alpha * TURNS * 6.2831853 + angle0;
        vec2 off = vec2(cos(angle), sin(angle)) * (alpha * rpx);
        // One r32f texel a tap (a quarter of the old positions' bytes: the taps are cache-miss bound), the position
        // rebuilt as the prep built it (research/lighting.md ""Shader cost"", B1).
        ivec2 t = clamp(xy + ivec2(round(off)), ivec2(0), p.size - 1);
        float s = imageLoad(depth_img, t).r;
        if (s == 0.0)
            continue;
        vec3 v = view_pos(t, abs(s)) - P;
        float vv = dot(v, v);
        if (vv >= r2)
            continue;
        float f = r2 - vv;
        float o = f * f * f * max((dot(v, N) - p.bias) / (vv + 0.01), 0.0);
        if (s < 0.0)
            sum.x += o;
        else
            sum.y += o;
    }
    // SAO's 1 − k·sum, taken as exp(−k·sum): the same for light occlusion, but a deep contact (feet on the floor, a
    // door deep in its frame) tends toward black softly instead of clipping to a flat black blob.
    float a = exp(-dot(sum, share) * p.strength * 5.0 / (r2 * r2 * r2 * float(SAMPLES)));
    a = mix(a, 1.0, smoothstep(p.fade_start, p.fade_end, dist));
    imageStore(ao_out, xy, vec4(a));
}";

    const string BlurCode = @"#version 450
#define APPLY 0
layout(local_size_x = 8, local_size_y = 8, local_size_z = 1) in;
layout(r32f, set = 0, binding = 0) uniform restrict readonly image2D src;
layout(r32f, set = 0, binding = 1) uniform restrict readonly image2D depth_img;
layout(r32f, set = 0, binding = 2) uniform restrict writeonly image2D dst;
layout(set = 0, binding = 3, std140) uniform SceneDataBlock { mat4 projection_matrix; mat4 inv_projection_matrix; } scene;
#if APPLY
layout(rgba16f, set = 0, binding = 4) uniform restrict readonly image2D frame;
layout(rgba16f, set = 0, binding = 5) uniform restrict writeonly image2D base;
layout(rgba16f, set = 0, binding = 6) uniform restrict readonly image2D opaque_img;
layout(r8ui, set = 0, binding = 7) uniform restrict readonly uimage2D kind_img;
#endif
layout(push_constant, std430) uniform Params { ivec2 size; int show; int exempt; } p;
VIEW_POS
void main() {
    ivec2 xy = ivec2(gl_GlobalInvocationID.xy);
    if (xy.x >= p.size.x || xy.y >= p.size.y)
        return;
    #if APPLY
    ivec2 dir = ivec2(0, 1);
    #else
    ivec2 dir = ivec2(1, 0);
    #endif
    // The view depths from the packed depth, as the prep built the positions (research/lighting.md ""Shader cost"", B2).
    float s0 = imageLoad(depth_img, xy).r;
    float z0 = s0 != 0.0 ? view_pos(xy, abs(s0)).z : 0.0;
    float a;
    if (s0 == 0.0) {
        a = 1.0;
    } else {
        float tolerance = 0.03 * abs(z0) + 0.02;
        float total = 0.0, weight = 0.0;
        for (int i = -4; i <= 4; i++) {
            ivec2 t = clamp(xy + dir * (i * 2), ivec2(0), p.size - 1);
            float s = imageLoad(depth_img, t).r;
            if (s == 0.0)
                continue;
            float dz = (view_pos(t, abs(s)).z - z0) / tolerance;
            float w = exp(-0.08 * float(i * i)) * exp(-dz * dz);
            total += imageLoad(src, t).r * w;
            weight += w;
        }
        a = weight > 0.0 ? total / weight : imageLoad(src, xy).r;
    }
    #if APPLY
    vec4 t = imageLoad(frame, xy);
    vec3 b = clamp(t.rgb, 0.0, 1.0);
    // A pixel of the light-source mask keeps all of its light: a light source (drawn there only while lights are
    // exempt) or a head in a conversation (research/ambient-occlusion.md 11).
    if (imageLoad(kind_img, xy).r >= 10u)
        a = 1.0;
    if ((p.exempt & 1) != 0) {
        // So does a pixel that blooms (the glow's thresholds with the 16/255 knee, the largest channel's weight).
        const float knee = 16.0 / 255.0;
        float red = smoothstep(234.0 / 255.0 - knee, 234.0 / 255.0, b.r);
        float green = smoothstep(216.0 / 255.0 - knee, 216.0 / 255.0, b.g);
        float blue = smoothstep(216.0 / 255.0 - knee, 216.0 / 255.0, b.b);
        a = mix(a, 1.0, max(red, max(green, blue)));
    }
    // The share of the frame the occlusion takes: the frame's own where the surface measured on was drawn in the
    // transparent stage (its depth written there: a room part at its draw-order rank, a blended part writing
    // depth), else only the opaque surface's share still showing through whatever blended over it (τ from the
    // alpha seeded at 0.5; a stealth-masked pixel 1 lower). The alpha goes back to 1 (0 where the stealth mask is).
    vec3 share = b * (1.0 - a);
    float alpha = t.a;
    if ((p.exempt & 2) != 0) {
        vec4 o = imageLoad(opaque_img, xy);
        float tau = t.a < 0.25 ? clamp(-2.0 * t.a, 0.0, 1.0) : clamp(2.0 * (1.0 - t.a), 0.0, 1.0);
        // The same depth sample turned into view depth the same way at both ends, so only the opaque image's
        // half-float rounding (2^-11 relative) separates an unchanged surface: a tight match, so a ranked part a
        // few centimetres over an opaque one (a pillow on a mattress) counts as drawn in the transparent stage
        // (ambient-occlusion.md 12).
        // Above 1: a ranked opaque room part's mark (AmbientOcclusionRankedMark, ambient-occlusion.md 16), 1 + 16·τ
        // with τ the share of that part still showing through what blended over it. Its own colour under them is
        // gone, so the frame's share is taken by τ²: none under thick smoke, all of it where nothing covers it.
        if (t.a > 1.0005) {
            float tr = clamp((t.a - 1.0) / 16.0, 0.0, 1.0);
            share *= tr * tr;
        }
        else if (s0 != 0.0 && abs(o.w - z0) <= 0.001 + 0.001 * abs(z0))
            share = clamp(o.rgb, 0.0, 1.0) * (1.0 - a) * tau;
        alpha = clamp(2.0 * t.a, 0.0, 1.0);
    }
    imageStore(base, xy, vec4(share, alpha));
    #endif
    imageStore(dst, xy, vec4(a));
}";

    const string OpaqueCode = @"#version 450
#define MS 0
layout(local_size_x = 8, local_size_y = 8, local_size_z = 1) in;
#if MS
layout(set = 0, binding = 0) uniform sampler2DMS depth_sampler;
#else
layout(set = 0, binding = 0) uniform sampler2D depth_sampler;
#endif
#if MS
layout(set = 0, binding = 1) uniform sampler2DMS color_sampler;
#else
layout(rgba16f, set = 0, binding = 1) uniform restrict readonly image2D color_img;
#endif
layout(set = 0, binding = 2, std140) uniform SceneDataBlock { mat4 projection_matrix; mat4 inv_projection_matrix; } scene;
layout(rgba16f, set = 0, binding = 3) uniform restrict writeonly image2D opaque_out;
layout(push_constant, std430) uniform Params { ivec2 size; ivec2 mask_size; int fresh; int pad0; int pad1; int pad2; } p;
void main() {
    ivec2 xy = ivec2(gl_GlobalInvocationID.xy);
    if (xy.x >= p.size.x || xy.y >= p.size.y)
        return;
    float d = texelFetch(depth_sampler, xy, 0).x;
    float z = 60000.0;
    #if MS
    // The multisampled colour read as it is (its samples averaged, as the resolve would): no resolve of its own.
    int n = textureSamples(color_sampler);
    vec4 o = vec4(0.0);
    for (int s = 0; s < n; s++)
        o += texelFetch(color_sampler, xy, s);
    o /= float(n);
    #else
    vec4 o = imageLoad(color_img, xy);
    #endif
    // Unpainted by the opaque stage (the clear's alpha 0, ScenePipeline.WithClearAlpha): a part drawn in the
    // transparent stage over a depth from the prepass will show here, so it counts as drawn there (z unmatched).
    if (d > 0.0 && o.a >= 0.5) {
        vec2 ndc = (vec2(xy) + 0.5) / vec2(p.size) * 2.0 - 1.0;
        vec4 v = scene.inv_projection_matrix * vec4(ndc, d, 1.0);
        z = v.z / v.w;
    }
    imageStore(opaque_out, xy, vec4(o.rgb, z));
}";

    const string SeedVertexCode = @"#version 450
void main() {
    vec2 uv = vec2(float((gl_VertexIndex << 1) & 2), float(gl_VertexIndex & 2));
    gl_Position = vec4(uv * 2.0 - 1.0, 0.0, 1.0);
}";

    const string SeedFragmentCode = @"#version 450
layout(location = 0) out vec4 frag_color;
void main() {
    frag_color = vec4(0.0, 0.0, 0.0, 0.5);
}";

    const string ApplyCode = @"#version 450
layout(local_size_x = 8, local_size_y = 8, local_size_z = 1) in;
layout(r32f, set = 0, binding = 0) uniform restrict readonly image2D ao_img;
layout(rgba16f, set = 0, binding = 1) uniform restrict readonly image2D base_img;
layout(rgba16f, set = 0, binding = 2) uniform restrict image2D frame;
layout(r32f, set = 0, binding = 3) uniform restrict readonly image2D class_img;
layout(push_constant, std430) uniform Params { ivec2 size; int show; int exempt; } p;
// view.aoshow class: sky black, wall red, floor green, ceiling blue, creature yellow, door magenta, placeable cyan.
const vec3 CLASS_COLOURS[7] = vec3[7](vec3(0.0), vec3(0.8, 0.15, 0.15), vec3(0.15, 0.8, 0.15), vec3(0.2, 0.3, 0.9),
    vec3(0.9, 0.85, 0.1), vec3(0.85, 0.2, 0.85), vec3(0.1, 0.8, 0.85));
void main() {
    ivec2 xy = ivec2(gl_GlobalInvocationID.xy);
    if (xy.x >= p.size.x || xy.y >= p.size.y)
        return;
    float a = imageLoad(ao_img, xy).r;
    vec4 b = imageLoad(base_img, xy);
    vec4 c = imageLoad(frame, xy);
    if (p.show == 2) {
        int k = clamp(int(imageLoad(class_img, xy).r + 0.5), 0, 6);
        imageStore(frame, xy, vec4(CLASS_COLOURS[k], b.a));
        return;
    }
    imageStore(frame, xy, p.show != 0 ? vec4(vec3(a), b.a) : vec4(max(c.rgb - b.rgb, vec3(0.0)), b.a));
}";

    /// <summary>The default shares by class, in the order of <see cref="ClassNames"/>.</summary>
    public static readonly float[] DefaultShares = { 0.30f, 0.70f, 0.60f, 0.50f, 1.0f, 0.35f };

    /// <summary>The class names, in the order of the shares.</summary>
    public static readonly string[] ClassNames = { "creature", "door", "placeable", "wall", "floor", "ceiling" };

    /// <summary>The occlusion's strength; 0 is no occlusion.</summary>
    public float Strength { get; set; } = 1.0f;

    /// <summary>The world radius of the scanned spiral, in metres.</summary>
    public float Radius { get; set; } = 0.5f;

    /// <summary>The floor's occlusion by room geometry.</summary>
    public AmbientOcclusionFloor FloorRule { get; set; } = AmbientOcclusionFloor.Share;

    /// <summary>Which mask the result draws, set by the intervention overlay.</summary>
    public AmbientOcclusionShow ShowMode { get; set; } = AmbientOcclusionShow.Off;

    /// <summary>The class shares, in the order of <see cref="DefaultShares"/>.</summary>
    public float[] ClassShares { get; } = (float[])DefaultShares.Clone();

    /// <summary>Whether lights are exempt: the occlusion skips the pixels a light source or anything
    /// blooming (the glow's thresholds) covers (research/ambient-occlusion.md 11).</summary>
    public bool ExemptLights { get; set; }

    /// <summary>Whether a head framed in a conversation is exempt, gated by InConversation.</summary>
    public bool ExemptDialogueHeads { get; set; } = true;

    /// <summary>The resolution the object mask renders at (view.aomask, research/ambient-occlusion.md 13).</summary>
    public AmbientOcclusionMaskResolution MaskResolution { get; set; } = AmbientOcclusionMaskResolution.Full;

    /// <summary>Set while a conversation's camera is framing a head; cleared otherwise.</summary>
    public bool InConversation { get; set; }

    public bool HeadsExempt => Enabled && ExemptDialogueHeads && InConversation;

    /// <summary>Captures the light sources' depth: into the mask's fourth channel, or into an image of its
    /// own where the mask is missing or of another size.</summary>
    internal void CaptureMask(RenderData renderData)
    {
        var target = CaptureTarget(renderData, true, out var depth, out var color, out var size);
        if (target == null) return;
        System.BitConverter.TryWriteBytes(_capturePush.AsSpan(), size.X);
        System.BitConverter.TryWriteBytes(_capturePush.AsSpan(4), size.Y);
        System.BitConverter.TryWriteBytes(_capturePush.AsSpan(8), 3);
        System.BitConverter.TryWriteBytes(_capturePush.AsSpan(12), 0);
        if (_lightApart)
            Dispatch(_captureSinglePipeline, _captureSingleSet.Get(target, _captureSingleShader, depth, _maskLight), size, _capturePush);
        else
            Dispatch(_capturePipeline, _captureSet.Get(target, _captureShader, depth, _mask), size, _capturePush);
        _maskFresh |= 8;
    }

    /// <summary>Captures the object classes' depths into the mask's first three channels, from the frame's
    /// colour-coded object pixels.</summary>
    internal void CaptureObjects(RenderData renderData)
    {
        var target = CaptureTarget(renderData, false, out var depth, out var color, out var size);
        if (target == null || !color.IsValid) return;
        System.BitConverter.TryWriteBytes(_capturePush.AsSpan(), size.X);
        System.BitConverter.TryWriteBytes(_capturePush.AsSpan(4), size.Y);
        System.BitConverter.TryWriteBytes(_capturePush.AsSpan(8), 0);
        System.BitConverter.TryWriteBytes(_capturePush.AsSpan(12), 0);
        Dispatch(_objectCapturePipeline, _objectCaptureSet.Get(target, _objectCaptureShader, depth, color, _mask), size, _capturePush);
        _maskFresh |= 7;
    }

    RenderingDevice CaptureTarget(RenderData renderData, bool light, out Rid depth, out Rid color, out Vector2I size)
    {
        color = depth = new Rid();
        size = new Vector2I();
        if (_failed || SceneBuffers.Of(renderData) is not { } buffers) return null;
        if (_rd == null && !Initialize()) return null;
        var rd = _rd;
        size = buffers.GetInternalSize();
        if (size.X <= 0 || size.Y <= 0 || buffers.GetViewCount() != 1 || buffers.GetMsaa3D() != Godot.RenderingServer.ViewportMsaa.Disabled) return null;
        depth = buffers.GetDepthLayer(0);
        if (!depth.IsValid) return null;
        color = buffers.GetColorLayer(0);
        if (light)
        {
            _lightApart = size != _maskSize || !_mask.IsValid;
            if (!_lightApart)
            {
                FreeRid(ref _maskLight);
                _maskLightSize = new Vector2I();
            }
            else if (size != _maskLightSize || !_maskLight.IsValid)
            {
                FreeRid(ref _maskLight);
                _maskLight = MakeTexture(DataFormat.R32Sfloat, size);
                _maskLightSize = size;
            }
            return rd;
        }
        if (size != _maskSize || !_mask.IsValid)
        {
            if (_mask.IsValid) rd.FreeRid(_mask);
            _mask = rd.TextureCreate(new RDTextureFormat
            {
                Format = DataFormat.R32G32B32A32Sfloat,
                Width = (uint)size.X,
                Height = (uint)size.Y,
                UsageBits = TextureUsageBits.SamplingBit | TextureUsageBits.StorageBit,
            }, new RDTextureView());
            _maskSize = size;
            _maskFresh = 0;
        }
        return rd;
    }

    /// <summary>Captures the opaque stage's colour and view depth before the transparent stage draws,
    /// and seeds the colour's alpha (research/ambient-occlusion.md 11).</summary>
    internal void CaptureOpaque(RenderData renderData)
    {
        _opaqueFresh = false;
        if (_failed || SceneBuffers.Of(renderData) is not { } buffers || renderData.GetRenderSceneData() is not RenderSceneDataRD sceneData) return;
        if (_rd == null && !Initialize()) return;
        var rd = _rd;
        var size = buffers.GetInternalSize();
        if (size.X <= 0 || size.Y <= 0 || buffers.GetViewCount() != 1) return;
        using var scope = Profiler.Scope("AmbientOcclusionOpaque");
        if (size != _size || !_depth.IsValid) CreateTextures(size);
        var multisampled = buffers.GetMsaa3D() != Godot.RenderingServer.ViewportMsaa.Disabled;
        var depth = buffers.GetDepthLayer(0, multisampled);
        var color = buffers.GetColorLayer(0, multisampled);
        var scene = sceneData.GetUniformBuffer();
        var target = buffers.GetColorTexture(multisampled);
        if (!depth.IsValid || !color.IsValid || !scene.IsValid || !target.IsValid) return;
        System.BitConverter.TryWriteBytes(_prepPush.AsSpan(), size.X);
        System.BitConverter.TryWriteBytes(_prepPush.AsSpan(4), size.Y);
        // A multisampled colour cannot be storage-bound; its samples are averaged on read instead.
        if (multisampled)
            Dispatch(_opaqueMsPipeline, _opaqueMsSet.Get(rd, _opaqueMsShader, depth, color, scene, _opaque), size, _prepPush);
        else
            Dispatch(_opaquePipeline, _opaqueSet.Get(rd, _opaqueShader, depth, color, scene, _opaque), size, _prepPush);
        _opaqueFresh = SeedAlpha(target);
    }

    /// <summary>Sets the colour texture's alpha to 0.5 (fragment stage, colour writes masked, depth
    /// untouched), so what blends over it later shows in the alpha (research/ambient-occlusion.md 11).</summary>
    bool SeedAlpha(Rid target)
    {
        var rd = _rd;
        if (target != _seedTarget || !_seedFramebuffer.IsValid || !rd.FramebufferIsValid(_seedFramebuffer))
        {
            if (_seedFramebuffer.IsValid && rd.FramebufferIsValid(_seedFramebuffer)) rd.FreeRid(_seedFramebuffer);
            _seedFramebuffer = rd.FramebufferCreate(new Array<Rid> { target });
            _seedTarget = target;
            if (!_seedFramebuffer.IsValid) return false;
        }
        var format = rd.FramebufferGetFormat(_seedFramebuffer);
        if (format != _seedFormat || !_seedPipeline.IsValid)
        {
            if (_seedPipeline.IsValid && rd.RenderPipelineIsValid(_seedPipeline)) rd.FreeRid(_seedPipeline);
            var attachment = new RDPipelineColorBlendStateAttachment
            {
                EnableBlend = false, WriteR = false, WriteG = false, WriteB = false, WriteA = true,
            };
            var blend = new RDPipelineColorBlendState { Attachments = new Array<RDPipelineColorBlendStateAttachment> { attachment } };
            _seedPipeline = rd.RenderPipelineCreate(_seedShader, format, -1,
                RenderPrimitive.Triangles, new RDPipelineRasterizationState(),
                new RDPipelineMultisampleState { SampleCount = rd.FramebufferFormatGetTextureSamples(format) },
                new RDPipelineDepthStencilState(), blend);
            _seedFormat = format;
            if (!_seedPipeline.IsValid) return false;
        }
        var list = rd.DrawListBegin(_seedFramebuffer, 0L, null, 1f, 0);
        rd.DrawListBindRenderPipeline(list, _seedPipeline);
        rd.DrawListDraw(list, false, 1, 3);
        rd.DrawListEnd();
        return true;
    }

    public override void _RenderCallback(int effectCallbackType, RenderData renderData)
    {
        int maskFresh = _maskFresh;
        _maskFresh = 0;
        bool opaqueFresh = _opaqueFresh;
        _opaqueFresh = false;
        if (_failed || effectCallbackType != (int)EffectCallbackTypeEnum.PostTransparent) return;
        if (SceneBuffers.Of(renderData) is not { } buffers || renderData.GetRenderSceneData() is not RenderSceneDataRD sceneData) return;
        if (_rd == null && !Initialize()) return;
        var rd = _rd;
        var size = buffers.GetInternalSize();
        if (size.X <= 0 || size.Y <= 0 || buffers.GetViewCount() != 1) return;
        using var scope = Profiler.Scope("AmbientOcclusionPass");
        if (size != _size || !_depth.IsValid) CreateTextures(size);
        var multisampled = buffers.GetMsaa3D() != Godot.RenderingServer.ViewportMsaa.Disabled;
        var depth = buffers.GetDepthLayer(0, multisampled);
        var color = buffers.GetColorLayer(0);
        var scene = sceneData.GetUniformBuffer();
        if (!depth.IsValid || !color.IsValid || !scene.IsValid) return;
        // The mask's channels count only where they were captured this frame.
        var maskDepth = _mask.IsValid ? maskFresh : 0;
        float tanHalf = Math.Abs(sceneData.GetCamProjection().Y.Y) * size.Y * 0.5f;
        System.BitConverter.TryWriteBytes(_prepPush.AsSpan(), size.X);
        System.BitConverter.TryWriteBytes(_prepPush.AsSpan(4), size.Y);
        System.BitConverter.TryWriteBytes(_prepPush.AsSpan(8), maskDepth != 0 ? _maskSize.X : 0);
        System.BitConverter.TryWriteBytes(_prepPush.AsSpan(12), maskDepth != 0 ? _maskSize.Y : 0);
        System.BitConverter.TryWriteBytes(_prepPush.AsSpan(16), maskDepth);
        // The mask resolution (view.aomask, ambient-occlusion.md 13): the halved modes let the prep match the
        // neighbouring mask texels too; where light sources were captured apart, the prep reads their depth
        // from that image.
        var maskResolution = MaskResolution;
        bool halved = maskResolution == AmbientOcclusionMaskResolution.Half
            || maskResolution == AmbientOcclusionMaskResolution.HalfObjects;
        bool lightApart = _lightApart && _maskLight.IsValid;
        int prepFlags = (halved ? 1 : 0) | (lightApart ? 4 : 0);
        var prepLightSize = lightApart ? _maskLightSize : _maskSize;
        System.BitConverter.TryWriteBytes(_prepPush.AsSpan(20), prepFlags);
        System.BitConverter.TryWriteBytes(_prepPush.AsSpan(24), maskDepth != 0 ? prepLightSize.X : 0);
        System.BitConverter.TryWriteBytes(_prepPush.AsSpan(28), maskDepth != 0 ? prepLightSize.Y : 0);
        // Without a mask, the 1x1 stand-in is bound; the fresh flags are then 0 and the shader takes the
        // frame's depth alone.
        var maskStandIn = _mask.IsValid ? _mask : _maskStandIn;
        var lightStandIn = lightApart ? _maskLight : maskStandIn;
        if (multisampled)
            Dispatch(_prepMsPipeline, _prepMsSet.Get(rd, _prepMsShader, depth, _depth, scene, maskStandIn, lightStandIn, _kind), size, _prepPush);
        else
            Dispatch(_prepPipeline, _prepSet.Get(rd, _prepShader, depth, _depth, scene, maskStandIn, lightStandIn, _kind), size, _prepPush);
        // The occlusion fades out between 40 and 80 m.
        var aoPush = _aoPush.AsSpan();
        System.BitConverter.TryWriteBytes(aoPush, size.X);
        System.BitConverter.TryWriteBytes(aoPush[4..], size.Y);
        System.BitConverter.TryWriteBytes(aoPush[8..], tanHalf);
        System.BitConverter.TryWriteBytes(aoPush[12..], Math.Max(Radius, 0.01f));
        System.BitConverter.TryWriteBytes(aoPush[16..], Math.Max(Strength, 0f));
        System.BitConverter.TryWriteBytes(aoPush[20..], 0.020f);
        System.BitConverter.TryWriteBytes(aoPush[24..], (int)FloorRule);
        System.BitConverter.TryWriteBytes(aoPush[28..], 0);
        System.BitConverter.TryWriteBytes(aoPush[32..], size.Y * 0.12f);
        System.BitConverter.TryWriteBytes(aoPush[36..], 40.0f);
        System.BitConverter.TryWriteBytes(aoPush[40..], 80.0f);
        System.BitConverter.TryWriteBytes(aoPush[44..], 0.0f);
        // The world's up in view space: the occlusion pass tells floors, walls and ceilings apart by the
        // normal against it.
        var upBasis = renderData.GetRenderSceneData().GetCamTransform().Basis.Inverse() * Vector3.Up;
        upBasis = upBasis.Normalized();
        System.BitConverter.TryWriteBytes(aoPush[48..], upBasis.X);
        System.BitConverter.TryWriteBytes(aoPush[52..], upBasis.Y);
        System.BitConverter.TryWriteBytes(aoPush[56..], upBasis.Z);
        System.BitConverter.TryWriteBytes(aoPush[60..], 0.0f);
        for (int c = 0; c < 6; c++)
            System.BitConverter.TryWriteBytes(aoPush[(64 + c * 4)..], Math.Max(ClassShares[c], 0f));
        System.BitConverter.TryWriteBytes(aoPush[88..], 0.0f);
        System.BitConverter.TryWriteBytes(aoPush[92..], 0.0f);
        var show = ShowMode;
        if (show == AmbientOcclusionShow.Class && !_class.IsValid)
            _class = MakeTexture(DataFormat.R32Sfloat, size);
        _classBound = _class.IsValid ? _class : _aoBlur;  // without a class image, the blur target stands in
        if (show == AmbientOcclusionShow.Class)
            Dispatch(_classPipeline, _classSet.Get(rd, _classShader, _depth, _ao, _class, _kind, scene), size, _aoPush);
        Dispatch(_aoPipeline, _aoSet.Get(rd, _aoShader, _depth, _ao, _classBound, _kind, scene), size, _aoPush);
        System.BitConverter.TryWriteBytes(_blurPush.AsSpan(), size.X);
        System.BitConverter.TryWriteBytes(_blurPush.AsSpan(4), size.Y);
        System.BitConverter.TryWriteBytes(_blurPush.AsSpan(8), (int)show);
        System.BitConverter.TryWriteBytes(_blurPush.AsSpan(12), ExemptLights ? 1 : 0);
        Dispatch(_blurPipeline, _blurSet.Get(rd, _blurShader, _ao, _depth, _aoBlur, scene), size, _blurPush);
        // Stage 2's push gains the opaque image's fresh flag (research/ambient-occlusion.md 11).
        System.BitConverter.TryWriteBytes(_blurPush.AsSpan(12), (ExemptLights ? 1 : 0) | (opaqueFresh ? 2 : 0));
        Dispatch(_finalPipeline, _finalSet.Get(rd, _finalShader, _aoBlur, _depth, _ao, scene, color, _base, _opaque, _kind), size, _blurPush);
        _applyPending = true;
    }

    /// <summary>Applies the occlusion to the frame after the glow, once per frame the pass ran.</summary>
    internal void ApplyAfterGlow(RenderData renderData)
    {
        bool apply = _applyPending;
        _applyPending = false;
        if (!apply || _failed || _rd == null || SceneBuffers.Of(renderData) is not { } buffers) return;
        var size = buffers.GetInternalSize();
        if (size != _size || buffers.GetViewCount() != 1) return;
        var color = buffers.GetColorLayer(0);
        if (!color.IsValid) return;
        using var scope = Profiler.Scope("AmbientOcclusionApply");
        Dispatch(_applyPipeline, _applySet.Get(_rd, _applyShader, _ao, _base, color, _classBound), size, _blurPush);
    }

    void Dispatch(Rid pipeline, Rid set, Vector2I size, byte[] push)
    {
        var rd = _rd;
        long list = rd.ComputeListBegin();
        rd.ComputeListBindComputePipeline(list, pipeline);
        rd.ComputeListBindUniformSet(list, set, 0);
        rd.ComputeListSetPushConstant(list, push, (uint)push.Length);
        rd.ComputeListDispatch(list, (uint)((size.X + Group - 1) / Group), (uint)((size.Y + Group - 1) / Group), 1);
        rd.ComputeListEnd();
    }

    Rid MakeTexture(DataFormat format, Vector2I size)
        => _rd.TextureCreate(new RDTextureFormat
        {
            Format = format,
            Width = (uint)size.X,
            Height = (uint)size.Y,
            UsageBits = TextureUsageBits.SamplingBit | TextureUsageBits.StorageBit,
        }, new RDTextureView());

    void CreateTextures(Vector2I size)
    {
        FreeTextures();
        _depth = MakeTexture(DataFormat.R32Sfloat, size);
        _kind = MakeTexture(DataFormat.R8Uint, size);
        _maskStandIn = MakeTexture(DataFormat.R32G32B32A32Sfloat, new Vector2I(1, 1));
        _ao = MakeTexture(DataFormat.R32Sfloat, size);
        _aoBlur = MakeTexture(DataFormat.R32Sfloat, size);
        _base = MakeTexture(DataFormat.R16G16B16A16Sfloat, size);
        _opaque = MakeTexture(DataFormat.R16G16B16A16Sfloat, size);
        _size = size;
    }

    void FreeTextures()
    {
        FreeRid(ref _depth);
        FreeRid(ref _kind);
        FreeRid(ref _maskStandIn);
        FreeRid(ref _ao);
        FreeRid(ref _aoBlur);
        FreeRid(ref _base);
        FreeRid(ref _class);
        FreeRid(ref _opaque);
        _classBound = new Rid();
        _size = new Vector2I();
    }

    void FreeRid(ref Rid rid)
    {
        if (rid.IsValid) _rd.FreeRid(rid);
        rid = new Rid();
    }

    /// <summary>Frees every size-dependent texture and the masks (render thread), leaving the shaders and
    /// pipelines cached; they are re-allocated at the next frame's size.</summary>
    public void ReleaseTextures()
    {
        Godot.RenderingServer.CallOnRenderThread(Godot.Callable.From(() =>
        {
            if (_rd == null) return;
            FreeTextures();
            FreeRid(ref _mask);
            FreeRid(ref _maskLight);
            // With the textures freed, their sizes read as absent.
            _maskLightSize = _maskSize = new Vector2I();
            _maskFresh = 0;
            _applyPending = false;
            _opaqueFresh = false;
        }));
    }

    /// <summary>Compiles the pass shaders and creates the pipelines. Render thread.</summary>
    bool Initialize()
    {
        var rd = RenderingServer.GetRenderingDevice();
        if (rd == null) { _failed = true; return false; }
        _rd = rd;
        try
        {
            _sampler = rd.SamplerCreate(new RDSamplerState
            {
                MinFilter = SamplerFilter.Nearest,
                MagFilter = SamplerFilter.Nearest,
                RepeatU = SamplerRepeatMode.ClampToEdge,
                RepeatV = SamplerRepeatMode.ClampToEdge,
            });
            _prepSet.Sampler = _prepMsSet.Sampler = _captureSet.Sampler = _captureSingleSet.Sampler
                = _objectCaptureSet.Sampler = _opaqueSet.Sampler = _opaqueMsSet.Sampler = _sampler;
            (_prepShader, _prepPipeline) = Compile(PrepCode);
            (_prepMsShader, _prepMsPipeline) = Compile(PrepCode.Replace("#define MS 0", "#define MS 1"));
            (_aoShader, _aoPipeline) = Compile(AoCode);
            (_classShader, _classPipeline) = Compile(AoCode.Replace("#define CLASS_ONLY 0", "#define CLASS_ONLY 1"));
            (_blurShader, _blurPipeline) = Compile(BlurCode);
            (_finalShader, _finalPipeline) = Compile(BlurCode.Replace("#define APPLY 0", "#define APPLY 1"));
            (_applyShader, _applyPipeline) = Compile(ApplyCode);
            (_captureShader, _capturePipeline) = Compile(CaptureCode);
            (_captureSingleShader, _captureSinglePipeline) = Compile(CaptureCode.Replace("#define SINGLE 0", "#define SINGLE 1"));
            (_objectCaptureShader, _objectCapturePipeline) = Compile(ObjectCaptureCode);
            (_opaqueShader, _opaquePipeline) = Compile(OpaqueCode);
            (_opaqueMsShader, _opaqueMsPipeline) = Compile(OpaqueCode.Replace("#define MS 0", "#define MS 1"));
            var src = new RDShaderSource { Language = ShaderLanguage.Glsl, SourceVertex = SeedVertexCode, SourceFragment = SeedFragmentCode };
            var spirv = rd.ShaderCompileSpirVFromSource(src);
            if (!string.IsNullOrEmpty(spirv.CompileErrorVertex) || !string.IsNullOrEmpty(spirv.CompileErrorFragment))
                throw new InvalidOperationException(spirv.CompileErrorVertex + spirv.CompileErrorFragment);
            _seedShader = rd.ShaderCreateFromSpirV(spirv);
            return true;
        }
        catch (Exception e)
        {
            GD.PushError("Ambient occlusion disabled: " + e.Message);
            _failed = true;
            _rd = null;
            return false;
        }
    }

    (Rid shader, Rid pipeline) Compile(string code)
    {
        var src = new RDShaderSource { Language = ShaderLanguage.Glsl, SourceCompute = code.Replace("VIEW_POS", ViewPosCode) };
        var spirv = _rd.ShaderCompileSpirVFromSource(src);
        if (!string.IsNullOrEmpty(spirv.CompileErrorCompute))
            throw new InvalidOperationException(spirv.CompileErrorCompute);
        var shader = _rd.ShaderCreateFromSpirV(spirv);
        return (shader, _rd.ComputePipelineCreate(shader));
    }

    /// <summary>Tears the textures and rids down (render thread), disabling the effect.</summary>
    public void Release()
    {
        Enabled = false;
        RenderingServer.CallOnRenderThread(Callable.From(() =>
        {
            if (_rd == null) return;
            FreeTextures();
            if (_seedFramebuffer.IsValid && _rd.FramebufferIsValid(_seedFramebuffer)) _rd.FreeRid(_seedFramebuffer);
            FreeRid(ref _maskLight);  // the per-size light samples FreeTextures does not free
            foreach (var rid in new[] { _prepShader, _prepMsShader, _aoShader, _blurShader, _applyShader, _finalShader, _classShader,
                         _captureShader, _captureSingleShader, _objectCaptureShader, _opaqueShader, _opaqueMsShader, _seedShader, _mask, _sampler })
                if (rid.IsValid) _rd.FreeRid(rid);
            _rd = null;
            _failed = true;
        }));
    }
}
