namespace Pelbenia.Game.Rendering;

public partial class MotionBlurPass
{
    // Compute kernels adapted from Godot's motion blur: the velocity pre-blur, the tile maxima, the neighbour
    // maximum and McGuire's scatter/gather blur. Each dispatch writes its own output.

    private const string PreBlurCode = @"#version 450
#define MS 0
#define MAX_VIEWS 2
#define FLT_MIN 1.175494351e-38
layout(local_size_x = 16, local_size_y = 16, local_size_z = 1) in;
#if MS
layout(set = 0, binding = 0) uniform sampler2DMS depth_sampler;
layout(set = 0, binding = 1) uniform sampler2DMS vector_sampler;
#else
layout(set = 0, binding = 0) uniform sampler2D depth_sampler;
layout(set = 0, binding = 1) uniform sampler2D vector_sampler;
#endif
layout(rgba16f, set = 0, binding = 2) uniform writeonly image2D vector_output;
layout(set = 0, binding = 4) uniform sampler2D opaque_depth_sampler; // the depth at the end of the opaque stage

struct SceneData {
    mat4 projection_matrix;
    mat4 inv_projection_matrix;
    mat3x4 inv_view_matrix;
    mat3x4 view_matrix;
    mat4 projection_matrix_view[MAX_VIEWS];
    mat4 inv_projection_matrix_view[MAX_VIEWS];
    vec4 eye_offset[MAX_VIEWS];
    mat4 main_cam_inv_view_matrix;
    vec2 viewport_size;
    vec2 screen_pixel_size;
    vec4 directional_penumbra_shadow_kernel[32];
    vec4 directional_soft_shadow_kernel[32];
    vec4 penumbra_shadow_kernel[32];
    vec4 soft_shadow_kernel[32];
    vec2 shadow_atlas_pixel_size;
    vec2 directional_shadow_pixel_size;
    float radiance_pixel_size;
    float radiance_border_size;
    vec2 reflection_atlas_border_size;
    uint directional_light_count;
    float dual_paraboloid_side;
    float z_far;
    float z_near;
    float roughness_limiter_amount;
    float roughness_limiter_limit;
    float opaque_prepass_threshold;
    uint flags;
    mat3 radiance_inverse_xform;
    vec4 ambient_light_color_energy;
    float ambient_color_sky_mix;
    float fog_density;
    float fog_height;
    float fog_height_density;
    float fog_depth_curve;
    float fog_depth_begin;
    float fog_depth_end;
    float fog_sun_scatter;
    vec3 fog_light_color;
    float fog_aerial_perspective;
    float time;
    float taa_frame_count;
    vec2 taa_jitter;
    float emissive_exposure_normalization;
    float IBL_exposure_normalization;
    uint camera_visible_layers;
    float pass_alpha_multiplier;
};

layout(set = 0, binding = 3, std140) uniform SceneDataBlock {
    SceneData data;
    SceneData prev_data;
} scene;

layout(push_constant, std430) uniform Params {
    vec4 sharp;       // view-space centre, radius (0: none)
    float intensity;  // frames of motion in the exposure
    float max_length; // the longest streak (uv)
    float cut;        // a longer per-frame motion is a cut
    float sharp_floor; // world height (Godot Y) at and below which nothing is sharp
} params;

mat4 unpack(mat3x4 m) {
    return transpose(mat4(m[0], m[1], m[2], vec4(0.0, 0.0, 0.0, 1.0)));
}

void main() {
    ivec2 render_size = imageSize(vector_output);
    ivec2 uvi = ivec2(gl_GlobalInvocationID.xy);
    if (uvi.x >= render_size.x || uvi.y >= render_size.y)
        return;
    vec2 uvn = (vec2(uvi) + vec2(0.5)) / vec2(render_size);
    float depth = texelFetch(depth_sampler, uvi, 0).x;
    vec2 godot_velocity = texelFetch(vector_sampler, uvi, 0).xy;

    vec4 view_position = scene.data.inv_projection_matrix * vec4(uvn * 2.0 - 1.0, depth, 1.0);
    view_position.xyz /= view_position.w;

    vec4 world_position = unpack(scene.data.inv_view_matrix) * vec4(view_position.xyz, 1.0);

    // Inside the sharp sphere and above its floor: no motion (the controlled character and what moves with it;
    // the ground under its feet is scenery and keeps its motion).
    vec3 offset = view_position.xyz - params.sharp.xyz;
    if (params.sharp.w > 0.0 && dot(offset, offset) < params.sharp.w * params.sharp.w && world_position.y > params.sharp_floor) {
        imageStore(vector_output, uvi, vec4(0.0, 0.0, 0.0, depth));
        return;
    }

    // The camera's full change: this pixel as static world, through last frame's camera.
    vec4 view_past_position = unpack(scene.prev_data.view_matrix) * vec4(world_position.xyz, 1.0);
    vec4 view_past_ndc = scene.prev_data.projection_matrix * view_past_position;
    float past_w = view_past_ndc.w;
    view_past_ndc.xyz /= view_past_ndc.w;
    vec3 past_uv = vec3(view_past_ndc.xy * 0.5 + 0.5, view_past_ndc.z);
    vec3 camera_uv_change = past_uv - vec3(uvn, depth);

    // Pelbenia: a surface of the transparent stage (the depth changed after the opaque stage) or the sky: the
    // camera's motion. Otherwise the opaque stage's surface and Godot's vector (exactly 0 for what moves with the
    // camera), with the depth change kept only for static pixels (only right for them).
    bool use_camera = depth <= 0.0 || depth != texelFetch(opaque_depth_sampler, uvi, 0).x;
    vec3 base_velocity;
    if (use_camera) {
        base_velocity = camera_uv_change;
    } else {
        base_velocity = vec3(godot_velocity, camera_uv_change.z);
        vec2 object_uv_change = godot_velocity - camera_uv_change.xy;
        if (dot(object_uv_change, object_uv_change) > 0.000001)
            base_velocity.z = 0.0;
    }

    // More than the cut in one frame is not motion: the race HUD's digits jump in from z = -100 when they
    // change, and a camera cut moves everything at once.
    if (dot(base_velocity.xy, base_velocity.xy) > params.cut * params.cut)
        base_velocity = vec3(0.0);

    float total_velocity_length = max(FLT_MIN, length(base_velocity));
    base_velocity = base_velocity * clamp(total_velocity_length, 0.0, 1.0) / total_velocity_length;
    float streak = length(base_velocity.xy) * params.intensity;
    if (streak > params.max_length)
        base_velocity *= params.max_length / streak;

    imageStore(vector_output, uvi, vec4(base_velocity * (past_w < 0.0 ? -1.0 : 1.0), depth));
}";

    // Copies the depth as it stands after the opaque stage into an r32f image.
    private const string CaptureCode = @"#version 450
#define MS 0
layout(local_size_x = 16, local_size_y = 16, local_size_z = 1) in;
layout(push_constant, std430) uniform Params { ivec2 size; ivec2 pad; } p;
#if MS
layout(set = 0, binding = 0) uniform sampler2DMS depth_sampler;
#else
layout(set = 0, binding = 0) uniform sampler2D depth_sampler;
#endif
layout(r32f, set = 0, binding = 1) uniform restrict writeonly image2D opaque_depth;
void main() {
    ivec2 xy = ivec2(gl_GlobalInvocationID.xy);
    if (xy.x < p.size.x && xy.y < p.size.y)
        imageStore(opaque_depth, xy, vec4(texelFetch(depth_sampler, xy, 0).x));
}";

    private const string TileMaxXCode = @"#version 450
layout(set = 0, binding = 0) uniform sampler2D velocity_sampler;
layout(rgba16f, set = 0, binding = 1) uniform writeonly image2D tile_max_x;
layout(push_constant, std430) uniform Params { int tile_size; int pad1; int pad2; int pad3; } params;
layout(local_size_x = 16, local_size_y = 16, local_size_z = 1) in;
void main() {
    ivec2 render_size = ivec2(textureSize(velocity_sampler, 0));
    ivec2 output_size = imageSize(tile_max_x);
    ivec2 uvi = ivec2(gl_GlobalInvocationID.xy);
    ivec2 global_uvi = uvi * ivec2(params.tile_size, 1);
    if (uvi.x >= output_size.x || uvi.y >= output_size.y || global_uvi.x >= render_size.x || global_uvi.y >= render_size.y)
        return;
    vec2 uvn = (vec2(global_uvi) + vec2(0.5)) / render_size;
    vec4 max_velocity = vec4(0);
    float max_velocity_length = -1;
    for (int i = 0; i < params.tile_size; i++) {
        vec2 current_uv = uvn + vec2(float(i) / render_size.x, 0);
        vec4 velocity_sample = textureLod(velocity_sampler, current_uv, 0.0);
        float current_velocity_length = dot(velocity_sample.xy, velocity_sample.xy);
        if (current_velocity_length > max_velocity_length) {
            max_velocity_length = current_velocity_length;
            max_velocity = velocity_sample;
        }
    }
    imageStore(tile_max_x, uvi, max_velocity);
}";

    private const string TileMaxYCode = @"#version 450
layout(set = 0, binding = 0) uniform sampler2D tile_max_x;
layout(rgba16f, set = 0, binding = 1) uniform writeonly image2D tile_max;
layout(push_constant, std430) uniform Params { int tile_size; int pad1; int pad2; int pad3; } params;
layout(local_size_x = 16, local_size_y = 16, local_size_z = 1) in;
void main() {
    ivec2 render_size = ivec2(textureSize(tile_max_x, 0));
    ivec2 output_size = imageSize(tile_max);
    ivec2 uvi = ivec2(gl_GlobalInvocationID.xy);
    ivec2 global_uvi = uvi * ivec2(1, params.tile_size);
    if (uvi.x >= output_size.x || uvi.y >= output_size.y || global_uvi.x >= render_size.x || global_uvi.y >= render_size.y)
        return;
    vec2 uvn = (vec2(global_uvi) + vec2(0.5)) / render_size;
    vec4 max_velocity = vec4(0);
    float max_velocity_length = -1;
    for (int i = 0; i < params.tile_size; i++) {
        vec2 current_uv = uvn + vec2(0, float(i) / render_size.y);
        vec4 velocity_sample = textureLod(tile_max_x, current_uv, 0.0);
        float current_velocity_length = dot(velocity_sample.xy, velocity_sample.xy);
        if (current_velocity_length > max_velocity_length) {
            max_velocity_length = current_velocity_length;
            max_velocity = velocity_sample;
        }
    }
    imageStore(tile_max, uvi, max_velocity);
}";

    private const string NeighborMaxCode = @"#version 450
layout(set = 0, binding = 0) uniform sampler2D tile_max;
layout(rgba16f, set = 0, binding = 1) uniform writeonly image2D neighbor_max;
layout(local_size_x = 16, local_size_y = 16, local_size_z = 1) in;
void main() {
    ivec2 render_size = ivec2(textureSize(tile_max, 0));
    ivec2 uvi = ivec2(gl_GlobalInvocationID.xy);
    if (uvi.x >= render_size.x || uvi.y >= render_size.y)
        return;
    vec2 uvn = (vec2(uvi) + vec2(0.5)) / render_size;
    vec2 max_neighbor_velocity = vec2(0);
    float max_neighbor_velocity_length = 0;
    for (int i = -1; i < 2; i++) {
        for (int j = -1; j < 2; j++) {
            vec2 current_offset = vec2(1) / vec2(render_size) * vec2(i, j);
            vec2 current_uv = uvn + current_offset;
            if (current_uv.x < 0 || current_uv.x > 1 || current_uv.y < 0 || current_uv.y > 1)
                continue;
            bool is_diagonal = (abs(i) + abs(j) == 2);
            vec2 current_neighbor_velocity = textureLod(tile_max, current_uv, 0.0).xy;
            bool facing_center = dot(current_neighbor_velocity, current_offset) > 0;
            if (is_diagonal && !facing_center)
                continue;
            float current_neighbor_velocity_length = dot(current_neighbor_velocity, current_neighbor_velocity);
            if (current_neighbor_velocity_length > max_neighbor_velocity_length) {
                max_neighbor_velocity_length = current_neighbor_velocity_length;
                max_neighbor_velocity = current_neighbor_velocity;
            }
        }
    }
    imageStore(neighbor_max, uvi, vec4(max_neighbor_velocity, 0, 1));
}";

    // The blur reads this copy of the colour while it writes the frame.
    private const string CopyCode = @"#version 450
layout(local_size_x = 16, local_size_y = 16, local_size_z = 1) in;
layout(push_constant, std430) uniform Params { ivec2 size; ivec2 pad; } p;
layout(rgba16f, set = 0, binding = 0) uniform restrict readonly image2D screen;
layout(rgba16f, set = 0, binding = 1) uniform restrict writeonly image2D source;
void main() {
    ivec2 xy = ivec2(gl_GlobalInvocationID.xy);
    if (xy.x < p.size.x && xy.y < p.size.y)
        imageStore(source, xy, imageLoad(screen, xy));
}";

    // McGuire's reconstruction filter: it gathers along the neighbourhood's and the pixel's own motion.
    private const string BlurCode = @"#version 450
#define FLT_MAX 3.402823466e+38
#define FLT_MIN 1.175494351e-38
#define M_PI 3.1415926535897932384626433832795
layout(rgba16f, set = 0, binding = 0) uniform writeonly image2D output_color;
layout(set = 0, binding = 1) uniform sampler2D color_sampler;
layout(set = 0, binding = 2) uniform sampler2D velocity_sampler;
layout(set = 0, binding = 3) uniform sampler2D neighbor_max;
layout(push_constant, std430) uniform Params {
    float minimum_user_threshold;
    float importance_bias;
    float maximum_jitter_value;
    float motion_blur_intensity;
    int tile_size;
    int sample_count;
    int frame;
    int pad;
} params;
layout(local_size_x = 16, local_size_y = 16, local_size_z = 1) in;

// McGuire's functions https://docs.google.com/document/d/1IIlAKTj-O01hcXEdGxTErQbCHO9iBmRx6oFUy_Jm0fI/edit
// Guertin's functions https://research.nvidia.com/sites/default/files/pubs/2013-11_A-Fast-and/Guertin2013MotionBlur-small.pdf
float z_compare(float a, float b, float sze) {
    return clamp(1. - sze * (a - b), 0, 1);
}

// from https://www.shadertoy.com/view/ftKfzc
float interleaved_gradient_noise(vec2 uv) {
    uv += float(params.frame) * (vec2(47, 17) * 0.695);
    vec3 magic = vec3(0.06711056, 0.00583715, 52.9829189);
    return fract(magic.z * fract(dot(uv, magic.xy)));
}

// from https://github.com/bradparks/KinoMotion__unity_motion_blur/tree/master
vec2 safenorm(vec2 v) {
    float l = max(length(v), 1e-6);
    return v / l * int(l >= 0.5);
}

vec2 jitter_tile(vec2 uvi) {
    float angle = interleaved_gradient_noise(uvi + vec2(2, 0)) * M_PI * 2;
    return vec2(cos(angle), sin(angle)) / textureSize(neighbor_max, 0) / 4;
}

void main() {
    ivec2 render_size = ivec2(textureSize(color_sampler, 0));
    ivec2 uvi = ivec2(gl_GlobalInvocationID.xy);
    if (uvi.x >= render_size.x || uvi.y >= render_size.y)
        return;
    vec2 x = (vec2(uvi) + vec2(0.5)) / vec2(render_size);
    vec4 vn_sample = textureLod(neighbor_max, x + vec2(params.tile_size / 2) / vec2(render_size) + jitter_tile(uvi), 0.0) * vec4(render_size / 2., 1, 1) * params.motion_blur_intensity;
    vec2 vn = vn_sample.xy;
    float vn_length = length(vn);
    if (vn_length < 0.5)
        return; // the frame stays as it is
    vec4 base_color = textureLod(color_sampler, x, 0.0);
    vec4 vx_sample = textureLod(velocity_sampler, x, 0.0) * vec4(render_size / 2., 1, 1) * params.motion_blur_intensity;
    vec2 wn = safenorm(vn);
    vec2 vx = vx_sample.xy;
    float vx_length = max(0.5, length(vx));
    vec2 wx = safenorm(vx);
    float j = interleaved_gradient_noise(uvi) * 2. - 1.;
    float zx = vx_sample.w;
    float weight = 1e-6;
    vec4 sum = base_color * weight;
    float own_weight = 1e-6;
    vec4 own_sum = base_color * own_weight;
    for (int i = 0; i < params.sample_count; i++) {
        float t = mix(-1.0, 1.0, (i + j * params.maximum_jitter_value + 1.0) / (params.sample_count + 1.0));
        bool use_vn = ((i % 2) == 0);
        vec2 d = use_vn ? vn : vx;
        float dz = use_vn ? vn_sample.z : vx_sample.z;
        vec2 wd = use_vn ? wn : wx;
        float T = abs(t * vn_length);
        vec2 y = x + t * d / render_size;
        float wa = abs(dot(wx, wd));
        vec4 vy_sample = textureLod(velocity_sampler, y, 0.0) * vec4(render_size / 2, 1, 1) * params.motion_blur_intensity;
        vec2 vy = vy_sample.xy - dz * t;
        float vy_length = max(0.5, length(vy));
        float zy = vy_sample.w;
        float f = z_compare(-zy, -zx, 20000);
        float b = z_compare(-zx, -zy, 20000);
        float wb = abs(dot(vy / vy_length, wd));
        if (use_vn) {
            float ay = f * step(T, vy_length * wb);
            weight += ay;
            sum += textureLod(color_sampler, y, 0.0) * ay;
        }
        float own_ay = b * step(T, vx_length * wa) * 2;
        own_weight += own_ay;
        own_sum += textureLod(color_sampler, y, 0.0) * own_ay;
    }
    sum /= weight;
    weight /= params.sample_count / 2;
    own_sum /= own_weight;
    sum = mix(own_sum, sum, weight);
    imageStore(output_color, uvi, vec4(sum.rgb, base_color.a));
}";
}
