<%@ Page Title="Struggling with design consistency" Language="C#" MasterPageFile="~/Home.Master" AutoEventWireup="true" Inherits="Enterprise.Articles.Struggling_with_design_consistency" %>
<asp:Content ContentPlaceHolderID="head" runat="server"></asp:Content>
<asp:Content ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h1>Struggling with design consistency</h1>
</asp:Content>
