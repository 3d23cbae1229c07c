# Stand-in for the real u2net_human_seg.onnx (not the real network): the same name, input
# [1,3,320,320] and output [1,1,320,320], with the mask taken from the picture itself.
# The input is normalised as SegmentadorPessoas does it ((v/max - media)/desvio); two 1x1
# convolutions undo that and give k*(t - (G-R)) and k*(t - (G-B)); their maximum through a
# sigmoid is near 1 where the pixel is not green and near 0 on a green screen.
# Made once with Debian's python3-onnx: python3 modelo_substituto.py
from onnx import helper as h, TensorProto as T, save
m, s, k, t = (0.485, 0.456, 0.406), (0.229, 0.224, 0.225), 20.0, 0.15
w = [k*s[0], -k*s[1], 0, 0, -k*s[1], k*s[2]]
b = [k*(t - m[1] + m[0]), k*(t - m[1] + m[2])]
g = h.make_graph(
    [h.make_node("Conv", ["x", "w", "b"], ["c"]),
     h.make_node("ReduceMax", ["c"], ["r"], axes=[1], keepdims=1),
     h.make_node("Sigmoid", ["r"], ["mascara"])],
    "substituto", [h.make_tensor_value_info("x", T.FLOAT, [1, 3, 320, 320])],
    [h.make_tensor_value_info("mascara", T.FLOAT, [1, 1, 320, 320])],
    [h.make_tensor("w", T.FLOAT, [2, 3, 1, 1], w), h.make_tensor("b", T.FLOAT, [2], b)])
save(h.make_model(g, opset_imports=[h.make_opsetid("", 11)]), "u2net_human_seg.onnx")
